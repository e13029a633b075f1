/*
 * Lets a permitted user post a supplier debit note as a balanced journal entry and shows the
 * latest 50 such entries in a grid. The constructor checks permission, then loads the history once
 * the window is shown. The supplier chosen in the search dialog is kept in two fields that posting
 * reads. Posting builds a fresh database context, writes the journal and audit record, clears the
 * form and reloads the history. The history reads its supplier and reason back out of the memo
 * that posting writes.
 */
using System.Globalization;
using System.Windows;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class DebitNoteWindow : Window
{
    /// <summary>
    /// Guid.Empty means no supplier has been chosen yet. Only a confirmed dialog with a non-empty
    /// id sets these fields, and posting refuses to run while the id is empty.
    /// </summary>
    private Guid _selectedSupplierId = Guid.Empty;
    private string _selectedSupplierName = string.Empty;

    public DebitNoteWindow()
    {
        InitializeComponent();
        // Denial does not close the window at once. The Close call is attached to Loaded, so it
        // runs after the window has been shown.
        if (!EnsurePermission())
        {
            Loaded += (_, _) => Close();
            return;
        }
        DpDate.SelectedDate = DateTime.Today;

        Loaded += async (_, _) => await LoadHistoryAsync();
    }

    /// <summary>
    /// Any exception from resolving the evaluator or checking the user counts as a denial. The user
    /// sees the same warning either way. The permission key checked is
    /// "reporting.creditor_balances".
    /// </summary>
    private bool EnsurePermission()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var evaluator = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
            var userContext = CurrentUserSession.Current;
            if (evaluator.Can(userContext, "reporting.creditor_balances"))
            {
                return true;
            }
        }
        catch
        {
        }

        MessageBox.Show(
            "You do not have permission to access Debit Notes.",
            "Debit Notes",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private void BtnSelectSupplier_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SupplierSearchDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var ok = dialog.ShowDialog() == true;
            if (!ok || dialog.SelectedSupplierId == Guid.Empty)
                return;

            _selectedSupplierId = dialog.SelectedSupplierId;
            _selectedSupplierName = dialog.SelectedSupplierName;
            TxtSupplier.Text = _selectedSupplierName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Select Supplier", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The null check covers this event firing before TxtTotal is connected, for example while
    /// InitializeComponent sets initial text. Text that cannot be parsed counts as zero, so "100"
    /// and "15" give "115.00", and "100" with "abc" gives "100.00".
    /// </summary>
    private void TxtAmount_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (TxtTotal == null) return;
        var amount = ParseDecimal(TxtAmountExVat?.Text) ?? 0m;
        var vat = ParseDecimal(TxtVatAmount?.Text) ?? 0m;
        TxtTotal.Text = (amount + vat).ToString("0.00", CultureInfo.InvariantCulture);
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each validation failure returns before the button is disabled. The finally block
            // still runs on these returns.
            if (_selectedSupplierId == Guid.Empty)
            {
                MessageBox.Show(this, "Please select a supplier.", "Debit Note", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dnNumber = TxtDebitNoteNumber.Text.Trim();
            if (string.IsNullOrWhiteSpace(dnNumber))
            {
                MessageBox.Show(this, "Please enter a debit note number.", "Debit Note", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var amountExVat = ParseDecimal(TxtAmountExVat.Text);
            if (amountExVat == null || amountExVat <= 0)
            {
                MessageBox.Show(this, "Please enter a valid amount ex VAT greater than zero.", "Debit Note", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unlike the ex-VAT amount, missing or unparseable VAT is accepted as zero.
            var vatAmount = ParseDecimal(TxtVatAmount.Text) ?? 0m;
            var total = amountExVat.Value + vatAmount;
            var date = DpDate.SelectedDate ?? DateTime.Today;
            var reason = TxtReason.Text.Trim();

            var confirm = MessageBox.Show(this,
                $"Post debit note {dnNumber}?\n\n" +
                $"Supplier: {_selectedSupplierName}\n" +
                $"Amount Ex VAT: {amountExVat:0.00}\n" +
                $"VAT: {vatAmount:0.00}\n" +
                $"Total: {total:0.00}",
                "Confirm Debit Note", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            // Disabling the button during the database work stops a second click from posting
            // again before this post finishes.
            BtnPost.IsEnabled = false;

            var cs = ResolveConnectionString();
            var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>();
            optionsBuilder.UseBooks(cs);
            var options = optionsBuilder.Options;

            await using var db = new RetailErpDbContext(options);

            // ConfigureAwait(true) keeps each continuation on the UI thread, so later lines can
            // touch controls and show message boxes. FirstAsync throws if the supplier row no
            // longer exists.
            var apAccount = await db.Accounts.FirstOrDefaultAsync(a =>
                a.IsActive && a.Code == GlAccountService.Current.AccountsPayable).ConfigureAwait(true);
            var returnAccount = await db.Accounts.FirstOrDefaultAsync(a =>
                a.IsActive && a.Code == GlAccountService.Current.CostOfGoodsSold).ConfigureAwait(true);
            var vatInputAccount = await db.Accounts.FirstOrDefaultAsync(a =>
                a.IsActive && a.Code == GlAccountService.Current.VatInput).ConfigureAwait(true);
            var supplierCode = await db.Suppliers.Where(s => s.Id == _selectedSupplierId).Select(s => s.SupplierCode).FirstAsync().ConfigureAwait(true);

            var journalId = Guid.NewGuid();
            // LoadHistoryAsync finds entries by the "DEBITNOTE|" prefix and splits this memo on
            // '|' to recover the supplier and reason. The Reference ends in "REF:" plus the
            // number, which the history grid reads back.
            var memo = $"DEBITNOTE|{_selectedSupplierName}|{reason}";
            var jrn = new JournalEntryEntity
            {
                Id = journalId,
                EntryDateUtc = DateTime.SpecifyKind(date, DateTimeKind.Utc),
                JournalNumber = "DN-" + dnNumber,
                Reference = $"DN|SUP:{supplierCode}|REF:{dnNumber}",
                Memo = memo,
                TotalDebit = total,
                TotalCredit = total
            };

            // With 100 ex VAT and 15 VAT, the AP line debits 115 and the returns line credits 100.
            // A third line credits 15 to VAT input, so debits equal credits. The AP line's
            // TaxAmount of -15 lets the history recover 100 as 115 + (-15).
            if (apAccount != null && returnAccount != null)
            {
                jrn.Lines = new List<JournalEntryLineEntity>
                {
                    new() { Id = Guid.NewGuid(), JournalEntryId = journalId, AccountId = apAccount.Id,
                            Description = $"DN {dnNumber} — AP reduction", Debit = total, Credit = 0, TaxAmount = -vatAmount },
                    new() { Id = Guid.NewGuid(), JournalEntryId = journalId, AccountId = returnAccount.Id,
                            Description = $"DN {dnNumber} — Purchase returns", Debit = 0, Credit = amountExVat.Value }
                };
                // When VAT is zero, no VAT line is added. A missing VAT input account only fails
                // the post when VAT is non-zero.
                if (vatAmount != 0m)
                    jrn.Lines.Add(new() { Id = Guid.NewGuid(), JournalEntryId = journalId,
                            AccountId = (vatInputAccount ?? throw new InvalidOperationException($"VAT Input account {GlAccountService.Current.VatInput} not found in Chart of Accounts.")).Id,
                            Description = $"DN {dnNumber} — VAT input", Debit = 0, Credit = vatAmount });
            }
            else
                throw new InvalidOperationException($"Accounts Payable {GlAccountService.Current.AccountsPayable} or Cost of Goods Sold {GlAccountService.Current.CostOfGoodsSold} account not found in Chart of Accounts.");

            db.JournalEntries.Add(jrn);
            await db.SaveChangesAsync().ConfigureAwait(true);

            // The audit record is written only after the journal has been saved.
            await AuditSideEffects.RecordAsync("Posted", "DebitNote", journalId.ToString(), dnNumber,
                $"Debit note posted for {_selectedSupplierName}: {reason}").ConfigureAwait(true);

            MessageBox.Show(this, $"Debit note {dnNumber} posted successfully.", "Debit Note", MessageBoxButton.OK, MessageBoxImage.Information);

            // The supplier selection is kept, so several notes can be posted for the same supplier
            // in a row.
            TxtDebitNoteNumber.Text = string.Empty;
            TxtAmountExVat.Text = string.Empty;
            TxtVatAmount.Text = string.Empty;
            TxtTotal.Text = string.Empty;
            TxtReason.Text = string.Empty;
            DpDate.SelectedDate = DateTime.Today;

            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            // The full exception text, not only its message, is shown here.
            MessageBox.Show(this, ex.ToString(), "Debit Note", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    /// <summary>
    /// Any failure, such as a connection or query error, leaves the grid empty rather than showing
    /// an error.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        try
        {
            var cs = ResolveConnectionString();
            var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>();
            optionsBuilder.UseBooks(cs);
            await using var db = new RetailErpDbContext(optionsBuilder.Options);

            var entries = await db.JournalEntries.AsNoTracking()
                .Include(j => j.Lines)
                .Where(j => j.Memo != null && j.Memo.StartsWith("DEBITNOTE|"))
                .OrderByDescending(j => j.EntryDateUtc)
                .Take(50)
                .ToListAsync().ConfigureAwait(true);

            GridHistory.ItemsSource = entries.Select(j =>
            {
                var parts = (j.Memo ?? string.Empty).Split('|');
                var supplier = parts.Length >= 2 ? parts[1] : string.Empty;
                var reason = parts.Length >= 3 ? parts[2] : string.Empty;
                // The AP debit less its VAT (carried on the AP line as TaxAmount, negative for a debit note).
                var amountExVat = j.Lines.Where(l => l.Debit > 0).Sum(l => l.Debit + l.TaxAmount);

                // Splitting the Reference on "REF:" and taking the last piece turns
                // "DN|SUP:S01|REF:123" into "123". A Reference without "REF:" is shown whole.
                return new DebitNoteRow
                {
                    DateText = j.EntryDateUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    DebitNoteNumber = (j.Reference ?? string.Empty).Split("REF:")[^1],
                    SupplierName = supplier,
                    AmountExVat = amountExVat,
                    Total = j.TotalDebit,
                    Reason = reason
                };
            }).ToList();
        }
        catch
        {
            GridHistory.ItemsSource = null;
        }
    }

    /// <summary>
    /// A null result means no usable number. The callers then treat it as zero or reject it.
    /// </summary>
    private static decimal? ParseDecimal(string? text) =>
        Services.DecimalInputParser.Parse(text);

    /// <summary>
    /// Posting and history each call this and build their own short-lived context from the result.
    /// </summary>
    private static string ResolveConnectionString()
    {
        return RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A read-only row for the history grid. The two text properties format the amounts with two
    /// decimals using the invariant culture, so 115 displays as "115.00".
    /// </summary>
    private sealed class DebitNoteRow
    {
        public string DateText { get; init; } = string.Empty;
        public string DebitNoteNumber { get; init; } = string.Empty;
        public string SupplierName { get; init; } = string.Empty;
        public decimal AmountExVat { get; init; }
        public decimal Total { get; init; }
        public string Reason { get; init; }
        public string AmountExVatText => AmountExVat.ToString("0.00", CultureInfo.InvariantCulture);
        public string TotalText => Total.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
