/*
 * Computes the ledger balance of the selected account up to the end of the statement day and
 * stores it in _bookBalanceGl. It sums debit minus credit over untracked journal lines, dropping
 * year-end carry-forward entries.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankReconciliationWindow : Window
{
    private async Task RefreshBookBalanceAsync()
    {
        // With no account selected, the balance is reset to zero rather than left stale.
        if (!_currentGLAccountId.HasValue)
        {
            _bookBalanceGl = 0m;
            return;
        }

        DateTime asOfDate = StatementDatePicker.SelectedDate?.Date ?? DateTime.Today;
        // The last tick of the chosen local day, converted to UTC to match EntryDateUtc; at UTC+2,
        // 23:59:59.9999999 local becomes 21:59:59.9999999 UTC.
        DateTime asOfUtcEnd = DateTime.SpecifyKind(asOfDate.Date.AddDays(1).AddTicks(-1L), DateTimeKind.Local).ToUniversalTime();

        await using (RetailErpDbContext db = CreateDbContext())
        {
            var lines = await (
                from line in db.JournalEntryLines.AsNoTracking()
                join entry in db.JournalEntries.AsNoTracking() on line.JournalEntryId equals entry.Id
                where line.AccountId == _currentGLAccountId && entry.EntryDateUtc <= asOfUtcEnd
                select new { entry.Reference, Amount = line.Debit - line.Credit })
                .ToListAsync()
                .ConfigureAwait(false);

            // The year-end's carry-forward repeats the balance the ledger already holds, as Cash & Bank leaves it out.
            _bookBalanceGl = lines.Where(l => !AccountingCarryForwardJournal.IsYearEndJournalReference(l.Reference)).Sum(l => l.Amount);
        }
    }
}
