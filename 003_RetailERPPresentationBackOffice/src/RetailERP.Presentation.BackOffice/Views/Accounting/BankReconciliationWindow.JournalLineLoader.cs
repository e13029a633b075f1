/*
 * Loads the journal lines posted to the selected bank ledger account, turns them into display
 * rows, and gathers the journal entry IDs that already count as matched. Those IDs come from the
 * stored statement-line matches and from statement rows already marked reconciled. Both sets are
 * handed to ApplyJournalLines on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// نافذة المطابقة الذكية: استيراد كشف بنك → مقارنة مع قيود اليومية لحساب بنكي → مطابقة ثنائية
/// + اقتراح تلقائي (مبلغ + تاريخ تقريبي). بدون تغيير دفعات/فواتير في الدفعات.
/// </summary>
public partial class BankReconciliationWindow : Window
{
    private async Task LoadJournalLinesAsync()
    {
        // With no account selected, the method returns before opening a database context.
        if (_currentGLAccountId is not { })
            return;

        await using var db = CreateDbContext();
        // Amount is signed as debit minus credit, so a credit of 250 gives -250. Description falls
        // back from the line to the entry reference, then to empty.
        var journalLines = await db.JournalEntryLines.AsNoTracking()
            .Join(db.JournalEntries.AsNoTracking(), line => line.JournalEntryId, entry => entry.Id,
                (line, entry) => new { line, entry })
            .Where(x => x.line.AccountId == _currentGLAccountId)
            .OrderBy(x => x.entry.EntryDateUtc)
            .Select(x => new
            {
                x.entry.Id,
                x.entry.EntryDateUtc,
                Reference = x.entry.JournalNumber ?? string.Empty,
                Description = x.line.Description ?? x.entry.Reference ?? string.Empty,
                Amount = x.line.Debit - x.line.Credit
            })
            .ToListAsync()
            .ConfigureAwait(false);

        var journalRows = journalLines
            .Select(x => new JournalLineRow
            {
                JournalEntryId = x.Id,
                EntryDateUtc = x.EntryDateUtc,
                Reference = x.Reference,
                Description = x.Description,
                Amount = x.Amount,
                AmountText = x.Amount.ToString("N2"),
                Matched = false
            })
            .ToList();

        // Match IDs are read across every account, not filtered by the current one.
        var matchedIds = await db.BankStatementLineMatches.AsNoTracking()
            .Select(x => x.JournalEntryId)
            .ToListAsync()
            .ConfigureAwait(false);
        var matchedSet = matchedIds.ToHashSet();

        // The hash set drops any ID found in both sources.
        foreach (var id in _statementRows
                     .Where(r => r.IsReconciled && r.BankMatchedID.HasValue)
                     .Select(r => r.BankMatchedID.Value))
            matchedSet.Add(id);

        // After ConfigureAwait(false) the method may resume off the UI thread, so the rows are
        // applied through the Dispatcher.
        await Dispatcher.InvokeAsync(() => ApplyJournalLines(journalRows, matchedSet));
    }
}
