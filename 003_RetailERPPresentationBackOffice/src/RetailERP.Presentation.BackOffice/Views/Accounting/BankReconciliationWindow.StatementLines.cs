/*
 * Loads the statement lines of the current bank account into the window's bound row collection and
 * works out how many journal matches each line has. The lines and the grouped match counts come
 * from two queries on one context and are merged in memory. The merged rows are then handed to the
 * UI thread, which replaces the collection and refreshes the summary.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Presentation.BackOffice.Services;
using UglyToad.PdfPig;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankReconciliationWindow : Window
{
    private sealed class StatementLineRow : BindableBase
    {
        public Guid   Id                   { get; set; }
        public Guid   BankAccountId        { get; set; }
        public DateTime StatementDate      { get; set; }
        public string? Description         { get; set; }
        public decimal Amount              { get; set; }
        public string? Reference           { get; set; }
        public bool    IsReconciled        { get; set; }
        public Guid?   MatchedJournalEntryId { get; set; }
        public int     MatchCount          { get; set; }
        public string  DateDisplay         { get; set; } = string.Empty;
        public string  AmountDisplay       { get; set; } = string.Empty;
        /// <summary>
        /// A line that is not reconciled shows nothing whatever its count. A reconciled line with
        /// MatchCount 3 shows "Yes (3)", and one with a count of 0 or 1 shows "Yes".
        /// </summary>
        public string  MatchLabel          => !IsReconciled ? string.Empty : MatchCount > 1 ? $"Yes ({MatchCount})" : "Yes";
    }

    private async Task LoadLinesAsync()
    {
        await using var db = CreateDbContext();

        // The rows are read-only snapshots, so change tracking is turned off.
        var lines = await db.BankStatementLines.AsNoTracking()
                       .Where(x => x.BankAccountId == _currentBankAccountId)
                       .OrderBy(x => x.StatementDate).ThenBy(x => x.CreatedUtc)
                       .Select(x => new StatementLineRow
                       {
                           Id                   = x.Id,
                           BankAccountId        = x.BankAccountId,
                           StatementDate        = x.StatementDate,
                           Description          = x.Description,
                           Amount               = x.Amount,
                           Reference            = x.Reference,
                           IsReconciled         = x.IsReconciled,
                           MatchedJournalEntryId = x.MatchedJournalEntryId,
                       })
                       .ToListAsync().ConfigureAwait(false);

        var lineIds = lines.Select(x => x.Id).ToList();
        // Lines with no match records get no group here, so they are missing from the dictionary.
        var counts  = await db.BankStatementLineMatches.AsNoTracking()
                      .Where(x => lineIds.Contains(x.StatementLineId))
                      .GroupBy(x => x.StatementLineId)
                      .Select(g => new { StatementLineId = g.Key, Count = g.Count() })
                      .ToListAsync().ConfigureAwait(false);
        var countDict = counts.ToDictionary(x => x.StatementLineId, x => x.Count);

        foreach (var line in lines)
        {
            if (countDict.TryGetValue(line.Id, out var existing))
                line.MatchCount = existing;
            else if (line.MatchedJournalEntryId.HasValue)
                line.MatchCount = 1;
        }

        // ConfigureAwait(false) may leave this code off the UI thread, so the bound collection is
        // changed through the Dispatcher.
        await Dispatcher.InvokeAsync(() =>
        {
            _statementRows.Clear();
            // The ties are re-sorted by description rather than by creation time.
            foreach (var line in lines.OrderBy(x => x.StatementDate).ThenBy(x => x.Description))
                _statementRows.Add(line);
            UpdateSummary();
        });
    }
}
