using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankReconciliationWindow : Window
{
    private async Task RefreshBookBalanceAsync()
    {
        if (!_currentGLAccountId.HasValue)
        {
            _bookBalanceGl = 0m;
            return;
        }

        DateTime asOfDate = StatementDatePicker.SelectedDate?.Date ?? DateTime.Today;
        DateTime asOfUtcEnd = DateTime.SpecifyKind(asOfDate.Date.AddDays(1).AddTicks(-1L), DateTimeKind.Local).ToUniversalTime();

        await using (RetailErpDbContext db = CreateDbContext())
        {
            decimal? sum = await (
                from line in db.JournalEntryLines.AsNoTracking()
                join entry in db.JournalEntries.AsNoTracking() on line.JournalEntryId equals entry.Id
                where line.AccountId == _currentGLAccountId && entry.EntryDateUtc <= asOfUtcEnd
                select (decimal?)(line.Debit - line.Credit))
                .SumAsync()
                .ConfigureAwait(false);

            _bookBalanceGl = sum.GetValueOrDefault();
        }
    }
}
