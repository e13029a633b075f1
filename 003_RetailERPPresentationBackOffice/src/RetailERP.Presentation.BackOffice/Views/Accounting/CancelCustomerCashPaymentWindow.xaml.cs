/*
 * Lists customer receipts that have not been reversed and lets a permitted user reverse one of
 * them. The constructor checks permission before anything else. If permission is missing, the
 * window closes once it loads. Otherwise it sets a default start date and loads receipts.
 * LoadAsync fills the grid from the customer repository and is run again after each successful
 * cancellation, so the reversed receipt drops out of the list. BtnCancel_Click needs a selected
 * row and a Yes confirmation before it calls the reverse use case.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class CancelCustomerCashPaymentWindow : Window
{
    private readonly ICustomerRepository _customers;
    private readonly ReverseCustomerReceiptJournalEntry _reverse;
    private readonly PermissionEvaluator _permissionEvaluator;

    public CancelCustomerCashPaymentWindow(
        ICustomerRepository customers,
        ReverseCustomerReceiptJournalEntry reverse,
        PermissionEvaluator permissionEvaluator)
    {
        // Null dependencies fail here, before InitializeComponent, so no controls exist for a
        // window that could not work.
        _customers = customers ?? throw new ArgumentNullException(nameof(customers));
        _reverse = reverse ?? throw new ArgumentNullException(nameof(reverse));
        _permissionEvaluator = permissionEvaluator ?? throw new ArgumentNullException(nameof(permissionEvaluator));

        InitializeComponent();
        HelpContextHelper.Attach(this, "debtors-cancel-payment");

        // Close is attached to Loaded instead of being called in the constructor, so the window
        // shuts once it appears. The return also skips the default date and the initial load.
        if (!EnsurePermission())
        {
            Loaded += (_, _) => Close();
            return;
        }

        // The default search window starts three months before today. The user can clear the
        // picker, which sends no start date.
        DpFrom.SelectedDate = DateTime.Today.AddMonths(-3);
        Loaded += async (_, _) => await LoadAsync();
    }

    private bool EnsurePermission()
    {
        if (_permissionEvaluator.CanReverseReceipt(CurrentUserSession.Current))
            return true;

        MessageBox.Show(
            this,
            "You do not have permission to cancel customer receipts.",
            "Cancel Payment",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        return false;
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // The Load button stays disabled while the query runs, and the finally block turns it
            // back on even when loading fails.
            BtnLoad.IsEnabled = false;
            TxtStatus.Text = "Loading customer receipts...";

            // The picked day is only relabelled as UTC midnight. It is not converted from local
            // time.
            DateTime? fromUtc = DpFrom.SelectedDate is { } d
                ? DateTime.SpecifyKind(d.Date, DateTimeKind.Utc)
                : null;

            // A blank or whitespace-only code is passed as null instead of an empty string. Any
            // other input is trimmed.
            string? customerCode = string.IsNullOrWhiteSpace(TxtCustomerCode.Text)
                ? null
                : TxtCustomerCode.Text.Trim();

            // ConfigureAwait(true) keeps the continuation on the UI thread, because the lines
            // after it set Grid and TxtStatus.
            var receipts = await _customers
                .SearchCustomerReceiptsAsync(customerCode, false, fromUtc)
                .ConfigureAwait(true);

            // Each receipt is projected into a Row, and rows whose status text is "Reversed" are
            // then removed. The status message therefore counts only active receipts.
            Grid.ItemsSource = receipts
                .Select(r => new Row
                {
                    CustomerId = r.CustomerId,
                    CustomerCode = r.CustomerCode,
                    CustomerName = r.CustomerName,
                    ReceiptReference = r.ReceiptReference,
                    ReceiptDateText = r.ReceiptDateUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    PaymentMethod = r.PaymentMethod,
                    TotalAmount = r.TotalAmount,
                    StatusText = r.IsReversed ? "Reversed" : "Active",
                })
                .Where(r => !string.Equals(r.StatusText, "Reversed", StringComparison.OrdinalIgnoreCase))
                .ToList();

            TxtStatus.Text = $"Loaded {Grid.Items.Count} active receipt(s) (all payment methods).";
        }
        catch (Exception ex)
        {
            // The grid is cleared so that rows from an earlier load are not shown beside an error.
            Grid.ItemsSource = null;
            TxtStatus.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private async void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected Row the method stops before the confirmation prompt.
        if (Grid.SelectedItem is not Row row)
        {
            MessageBox.Show(this, "Select a receipt to cancel.", "Cancel Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Cancel {row.PaymentMethod} receipt {row.ReceiptReference} for {row.CustomerCode} ({row.TotalAmount:N2})?\n\n" +
            "This reverses the receipt journal and clears its invoice allocations.\n" +
            "It does not create a credit note.",
            "Confirm Cancel",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            // cashOnly is false, which matches the load because it lists every payment method.
            await _reverse.ExecuteAsync(
                    row.CustomerId,
                    row.CustomerCode,
                    row.ReceiptReference,
                    accountsReceivableAccountCode: null,
                    cashOnly: false)
                .ConfigureAwait(true);

            MessageBox.Show(this, "Receipt cancelled successfully.", "Cancel Payment", MessageBoxButton.OK, MessageBoxImage.Information);
            // The list is reloaded after success so the receipt just reversed, now filtered out,
            // disappears from the grid.
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Cancel failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Flat, init-only view model bound to the grid. Its date is already a formatted invariant
    /// "yyyy-MM-dd" string.
    /// </summary>
    private sealed class Row
    {
        public Guid CustomerId { get; init; }
        public string CustomerCode { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public string ReceiptReference { get; init; } = string.Empty;
        public string ReceiptDateText { get; init; } = string.Empty;
        public string PaymentMethod { get; init; } = string.Empty;
        public decimal TotalAmount { get; init; }
        public string StatusText { get; init; } = string.Empty;
    }
}
