/*
 * Records a non-stock supplier expense as a balanced journal entry and lists the most recent ones.
 * The constructor checks a permission first; if that fails the window closes as soon as it loads,
 * otherwise the Loaded handler fills the expense-account list, the payment-method list and the
 * history grid in turn. The chosen supplier lives in two fields, set either by PreSelectSupplier
 * or by the search dialog, and BtnPost_Click reads them. Posting validates the form, asks for
 * confirmation, builds debit and credit lines, saves them, writes an audit record, resets the form
 * and reloads the history. The history finds these entries by a memo prefix and reads supplier,
 * description and account back out of the pipe-separated memo.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class SupplierExpensesWindow : Window
{
    /// <summary>
    /// Guid.Empty means no supplier is chosen yet, and BtnPost_Click refuses to post while it stays
    /// empty; it is always set together with the name field.
    /// </summary>
    private Guid _selectedSupplierId = Guid.Empty;
    /// <summary>
    /// Used in the confirmation text, the encoded memo and the descriptions of the journal lines.
    /// </summary>
    private string _selectedSupplierName = string.Empty;

    public SupplierExpensesWindow()
    {
        InitializeComponent();

        if (!EnsurePermission())
        {
            // The close is deferred to Loaded, and the return skips registering the loaders, so a
            // denied user triggers no database queries.
            Loaded += (_, _) => Close();
            return;
        }

        DpDate.SelectedDate = DateTime.Today;
        // The three loads run one after another, and each opens and disposes its own context.
        Loaded += async (_, _) =>
        {
            await LoadExpenseAccountsAsync();
            await LoadPaymentMethodsAsync();
            await LoadHistoryAsync();
        };
    }

    /// <summary>
    /// Lets a caller fill in the supplier without the search dialog; the id is stored as given and
    /// is not checked against the database here.
    /// </summary>
    public void PreSelectSupplier(Guid supplierId, string supplierName)
    {
        _selectedSupplierId   = supplierId;
        _selectedSupplierName = supplierName;
        TxtSupplier.Text      = supplierName;
    }

    /// <summary>
    /// Any exception while resolving the evaluator or checking the permission is swallowed, so it
    /// falls through to the warning and counts as denied.
    /// </summary>
    private bool EnsurePermission()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var permissionEvaluator = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
            var user = CurrentUserSession.Current;
            if (permissionEvaluator.Can(user, "reporting.creditor_balances"))
                return true;
        }
        catch { }

        MessageBox.Show("You do not have permission to access Supplier Expenses.", "Supplier Expenses",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async Task LoadExpenseAccountsAsync()
    {
        try
        {
            // Each loader builds a short-lived context from the resolved connection string instead
            // of taking one from the service provider.
            var cs = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
            await using var db = new RetailErpDbContext(opts);

            // Only active Expense-type accounts are offered, ordered by code and then name;
            // AsNoTracking suits a read-only list.
            var accounts = await db.Accounts
                .AsNoTracking()
                .Where(a => a.IsActive && a.AccountType == Application.Dtos.Accounting.AccountType.Expense)
                .OrderBy(a => a.Code)
                .ThenBy(a => a.Name)
                .ToListAsync()
                .ConfigureAwait(true);

            // Null codes and names become empty so Display works: code "6100" with name "Rent"
            // shows "6100 — Rent", and an empty code shows just "Rent".
            var items = accounts
                .Select(a => new AccountItem
                {
                    Id = a.Id,
                    Code = a.Code ?? string.Empty,
                    Name = a.Name ?? string.Empty
                })
                .ToList();

            CboExpenseAccount.ItemsSource = items;
            // With no expense accounts nothing is selected, and posting stops at the account
            // check.
            if (items.Count > 0)
                CboExpenseAccount.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not load expense accounts: " + ex.Message,
                "Expense Accounts", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task LoadPaymentMethodsAsync()
    {
        try
        {
            var cs  = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
            await using var db = new RetailErpDbContext(opts);

            var methods = await db.PaymentMethods
                .AsNoTracking()
                .Where(m => m.IsActive)
                .OrderBy(m => m.Description)
                .ToListAsync()
                .ConfigureAwait(true);

            // The combo holds plain strings, using Description or Code when Description is null.
            // The payment text later appears only in the confirmation message and is not stored on
            // the journal.
            CboPaymentMethod.Items.Clear();
            foreach (var m in methods)
                CboPaymentMethod.Items.Add(m.Description ?? m.Code);

            if (CboPaymentMethod.Items.Count > 0)
                CboPaymentMethod.SelectedIndex = 0;
        }
        catch
        {
            // Fallback: hardcoded list if payment methods cannot be loaded
            CboPaymentMethod.Items.Add("Cash");
            CboPaymentMethod.Items.Add("Bank Transfer");
            CboPaymentMethod.SelectedIndex = 0;
        }
    }

    private void BtnSelectSupplier_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new SupplierSearchDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // Cancelling, or getting an empty id back, leaves the current supplier unchanged.
            if (dlg.ShowDialog() != true) return;
            if (dlg.SelectedSupplierId == Guid.Empty) return;

            _selectedSupplierId   = dlg.SelectedSupplierId;
            _selectedSupplierName = dlg.SelectedSupplierName;
            TxtSupplier.Text      = _selectedSupplierName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Select Supplier", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void TxtAmount_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent is still building the controls, before
        // TxtTotal exists. Blank or unparsable input counts as zero, so "100" and "15" give
        // "115.00".
        if (TxtTotal == null) return;
        decimal amtEx  = ParseDecimal(TxtAmountExVat?.Text) ?? 0;
        decimal vat    = ParseDecimal(TxtVatAmount?.Text)   ?? 0;
        TxtTotal.Text  = (amtEx + vat).ToString("0.00", CultureInfo.InvariantCulture);
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Each check shows a warning and returns before any database work, in this order:
            // supplier, account, invoice, description, amount.
            if (_selectedSupplierId == Guid.Empty)
            {
                MessageBox.Show(this, "Please select a supplier.", "Expenses",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (CboExpenseAccount.SelectedItem is not AccountItem selectedAccount)
            {
                MessageBox.Show(this, "Please select an expense account from the Chart of Accounts.", "Expenses",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var invoiceNumber = TxtInvoiceNumber.Text.Trim();
            if (string.IsNullOrWhiteSpace(invoiceNumber))
            {
                MessageBox.Show(this, "Please enter a supplier invoice number.", "Expenses",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var description = TxtDescription.Text.Trim();
            if (string.IsNullOrWhiteSpace(description))
            {
                MessageBox.Show(this, "Please enter an expense description.", "Expenses",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var amountExVat = ParseDecimal(TxtAmountExVat.Text);
            // The amount ex VAT must parse and be positive. VAT is only defaulted to 0 when blank
            // or unparsable and is not range-checked.
            if (amountExVat == null || amountExVat <= 0)
            {
                MessageBox.Show(this, "Please enter a valid amount ex VAT.", "Expenses",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var vat   = ParseDecimal(TxtVatAmount.Text) ?? 0;
            // For example, 100.00 ex VAT plus 15.00 VAT gives a total of 115.00, which is both the
            // AP credit and the journal totals.
            var total = amountExVat.Value + vat;
            var date  = DpDate.SelectedDate ?? DateTime.Today;
            var payment = CboPaymentMethod.SelectedItem as string ?? string.Empty;

            var confirm = MessageBox.Show(this,
                $"Post non-stock expense?\n\n" +
                $"Supplier: {_selectedSupplierName}\n" +
                $"Invoice: {invoiceNumber}\n" +
                $"Account: {selectedAccount.Display}\n" +
                $"Description: {description}\n" +
                $"Amount Ex VAT: {amountExVat:0.00}\nVAT: {vat:0.00}\nTotal: {total:0.00}\n" +
                $"Payment: {payment}",
                "Confirm Expense", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Disabling the button blocks a second post while awaiting; the finally block
            // re-enables it on every exit path.
            BtnPost.IsEnabled = false;

            var cs   = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
            await using var db = new RetailErpDbContext(opts);

            // The expense account is found by id; the AP and VAT input accounts are found by code
            // from GlAccountService.Current and must be active.
            var expenseAccount = await db.Accounts.FirstOrDefaultAsync(a => a.Id == selectedAccount.Id).ConfigureAwait(true);
            var apAccount  = await db.Accounts
                .FirstOrDefaultAsync(a => a.IsActive && a.Code == GlAccountService.Current.AccountsPayable)
                .ConfigureAwait(true);
            var vatInputAccount = await db.Accounts
                .FirstOrDefaultAsync(a => a.IsActive && a.Code == GlAccountService.Current.VatInput)
                .ConfigureAwait(true);
            // FirstAsync throws if the supplier row is gone, and the outer handler reports it.
            var supplierCode = await db.Suppliers.Where(s => s.Id == _selectedSupplierId).Select(s => s.SupplierCode).FirstAsync().ConfigureAwait(true);

            // The id is created up front so the lines can reference it and the audit record can
            // quote it.
            var journalId = Guid.NewGuid();
            // Encode supplier + description in Memo for the history grid (no extra DB column)
            var memoEncoded = $"SUPPLIEREXPENSE|{_selectedSupplierName}|{description}|{selectedAccount.Name}";

            // SpecifyKind relabels the picked date as UTC without shifting it, and the history
            // shows it again through ToLocalTime. The Reference keeps the invoice number after
            // "REF:", which LoadHistoryAsync splits on; the memo field order must match the
            // indexes used there.
            var journal = new JournalEntryEntity
            {
                Id              = journalId,
                EntryDateUtc    = DateTime.SpecifyKind(date, DateTimeKind.Utc),
                JournalNumber   = $"EXP-{invoiceNumber}",
                Reference       = $"EXP|SUP:{supplierCode}|REF:{invoiceNumber}",
                Memo            = memoEncoded,
                TotalDebit      = total,
                TotalCredit     = total
            };

            // The lines balance: expense debit (ex VAT) plus VAT debit equals the AP credit for
            // the total, for example 100 + 15 = 115.
            if (expenseAccount is not null && apAccount is not null)
            {
                journal.Lines = new List<JournalEntryLineEntity>
                {
                    new()
                    {
                        Id             = Guid.NewGuid(),
                        JournalEntryId = journalId,
                        AccountId      = expenseAccount.Id,
                        Description    = description,
                        Debit          = amountExVat.Value,
                        Credit         = 0
                    },
                    new()
                    {
                        Id             = Guid.NewGuid(),
                        JournalEntryId = journalId,
                        AccountId      = apAccount.Id,
                        Description    = $"AP — {_selectedSupplierName} — {invoiceNumber}",
                        Debit          = 0,
                        Credit         = total,
                        TaxAmount      = vat
                    }
                };

                // A VAT line is added only for non-zero VAT. A missing VAT input account throws
                // here, before anything is saved.
                if (vat != 0m)
                    journal.Lines.Add(new()
                    {
                        Id             = Guid.NewGuid(),
                        JournalEntryId = journalId,
                        AccountId      = (vatInputAccount ?? throw new InvalidOperationException($"VAT Input account {GlAccountService.Current.VatInput} not found in Chart of Accounts.")).Id,
                        Description    = $"VAT Input — {_selectedSupplierName} — {invoiceNumber}",
                        Debit          = vat,
                        Credit         = 0
                    });
            }
            else
                throw new InvalidOperationException($"Expense account or Accounts Payable account {GlAccountService.Current.AccountsPayable} not found in Chart of Accounts.");

            // The entry and its lines are written in a single SaveChangesAsync.
            db.JournalEntries.Add(journal);
            await db.SaveChangesAsync().ConfigureAwait(true);

            // The audit runs after the save. If it throws, the entry is already stored, the error
            // is shown, and the form is not reset.
            await AuditSideEffects.RecordAsync("Posted", "SupplierExpense", journalId.ToString(),
                invoiceNumber, "Supplier expense posted: " + description).ConfigureAwait(true);

            MessageBox.Show(this, $"Expense posted successfully.\nInvoice: {invoiceNumber}\nAccount: {selectedAccount.Display}",
                "Expenses", MessageBoxButton.OK, MessageBoxImage.Information);

            // Reset form
            TxtInvoiceNumber.Text = string.Empty;
            // Supplier, account and payment selections are kept, so a further expense for the same
            // supplier needs only the new details.
            TxtDescription.Text   = string.Empty;
            TxtAmountExVat.Text   = string.Empty;
            TxtVatAmount.Text     = string.Empty;
            TxtTotal.Text         = string.Empty;
            DpDate.SelectedDate   = DateTime.Today;

            // Reloads the history so the new entry shows at the top.
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            // ex.ToString() shows the full exception text, including any inner exceptions.
            MessageBox.Show(this, ex.ToString(), "Expenses", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    /// <summary>
    /// Loads the 50 most recent expense entries by entry date, with their lines, for the total. Any
    /// error is swallowed and the grid keeps its previous rows.
    /// </summary>
    private async Task LoadHistoryAsync()
    {
        try
        {
            var cs   = ResolveConnectionString();
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
            await using var db = new RetailErpDbContext(opts);

            var entries = await db.JournalEntries
                .AsNoTracking()
                .Include(j => j.Lines)
                .Where(j => j.Memo != null && j.Memo.StartsWith("SUPPLIEREXPENSE|"))
                .OrderByDescending(j => j.EntryDateUtc)
                .Take(50)
                .ToListAsync()
                .ConfigureAwait(true);

            GridHistory.ItemsSource = entries.Select(j =>
            {
                // "SUPPLIEREXPENSE|SupplierA|Rent|Office Rent" splits into supplier "SupplierA",
                // description "Rent" and account "Office Rent"; missing parts become empty.
                var parts    = (j.Memo ?? string.Empty).Split('|');
                var supp     = parts.Length >= 2 ? parts[1] : string.Empty;
                var desc     = parts.Length >= 3 ? parts[2] : string.Empty;
                var expName  = parts.Length >= 4 ? parts[3] : string.Empty;
                // Only the AP line carries a credit, so the sum of credits equals the posted
                // total.
                var total    = j.Lines?.Sum(l => l.Credit) ?? 0;  // total = the AP credit line
                // Split("REF:")[^1] takes the text after the last "REF:", so
                // "EXP|SUP:S01|REF:INV9" yields "INV9".
                return new ExpenseRow
                {
                    DateText      = j.EntryDateUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    InvoiceNumber = (j.Reference ?? string.Empty).Split("REF:")[^1],
                    SupplierName  = supp,
                    AccountName   = expName,
                    Description   = desc,
                    Total         = total
                };
            }).ToList();
        }
        catch { }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // "2500.00" parses consistently on any locale.
    private static decimal? ParseDecimal(string? value) =>
        Services.DecimalInputParser.Parse(value, NumberStyles.Any);

    /// <summary>
    /// Resolved with no configured value, relative to the application's base directory, and called
    /// again for every new context.
    /// </summary>
    private static string ResolveConnectionString()
    {
        return RetailERP.Infrastructure.Configuration.RetailErpConnectionStringResolver.Resolve(
            configuredConnectionString: null,
            baseDirectory: AppContext.BaseDirectory);
    }

    /// <summary>
    /// One history grid row; TotalText formats Total with two decimals in the invariant culture.
    /// </summary>
    private sealed class ExpenseRow
    {
        public string DateText      { get; init; } = string.Empty;
        public string InvoiceNumber { get; init; } = string.Empty;
        public string SupplierName  { get; init; } = string.Empty;
        public string AccountName   { get; init; } = string.Empty;
        public string Description   { get; init; } = string.Empty;
        public decimal Total        { get; init; }
        public string TotalText     => Total.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private sealed class AccountItem
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        /// <summary>
        /// Display is what the confirmation and success messages show for the chosen account.
        /// </summary>
        public string Display => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} — {Name}";
    }
}
