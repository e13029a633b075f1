/*
 * Lists a customer's non-reversed receipts and opens the receive-payment dialog for one of them so
 * it can be amended. The constructor checks receipt-entry permission first. If the check fails,
 * the window closes itself once loaded; otherwise it sets the date filter to three months back and
 * loads when the window appears. LoadAsync queries the repository by optional customer code and
 * start date, projects the results into Row objects and drops reversed ones. Amending hands the
 * selected receipt to the dialog through its Tag and reloads the list afterwards.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class AmendCustomerPaymentWindow : Window
{
    private readonly RetailERP.Application.Abstractions.Persistence.ICustomerRepository _customers;
    private readonly RetailERP.Application.Security.PermissionEvaluator _permissionEvaluator;

    public AmendCustomerPaymentWindow(
        RetailERP.Application.Abstractions.Persistence.ICustomerRepository customers,
        RetailERP.Application.Security.PermissionEvaluator permissionEvaluator)
    {
        _customers = customers ?? throw new ArgumentNullException(nameof(customers));
        _permissionEvaluator = permissionEvaluator ?? throw new ArgumentNullException(nameof(permissionEvaluator));
        InitializeComponent();

        if (!EnsurePermission())
        {
            // Closing waits for Loaded, so the caller's Show or ShowDialog still runs and the
            // window then shuts itself right away; no load is wired up.
            Loaded += (_, _) => Close();
            return;
        }

        DpFrom.SelectedDate = DateTime.Today.AddMonths(-3);
        Loaded += async (_, _) => await LoadAsync();
    }

    private bool EnsurePermission()
    {
        // Amending uses the same permission as entering customer receipts.
        if (_permissionEvaluator.CanEnterCustomerReceipts(Presentation.BackOffice.Security.CurrentUserSession.Current))
        {
            return true;
        }

        MessageBox.Show(this, "You do not have permission to amend customer receipts.", "Amend Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            BtnLoad.IsEnabled = false;
            TxtStatus.Text = "Loading customer receipts...";
            // The picked date is cut to midnight and only relabelled as UTC, not converted, so its
            // calendar day is kept; no picked date gives null.
            DateTime? from = DpFrom.SelectedDate is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Utc) : null;
            // A blank or whitespace-only code becomes null; anything else is trimmed.
            var code = string.IsNullOrWhiteSpace(TxtCustomerCode.Text) ? null : TxtCustomerCode.Text.Trim();
            // ConfigureAwait(true) resumes on the UI thread, which the grid and status updates
            // below need.
            var rows = await _customers.SearchCustomerReceiptsAsync(code, false, from, System.Threading.CancellationToken.None).ConfigureAwait(true);
            // Reversed receipts are filtered out after mapping, so they never reach the grid and
            // the status count covers active rows only.
            Grid.ItemsSource = rows.Select(r => new Row
            {
                CustomerId = r.CustomerId,
                CustomerCode = r.CustomerCode,
                CustomerName = r.CustomerName,
                ReceiptReference = r.ReceiptReference,
                ReceiptDateText = r.ReceiptDateUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                PaymentMethod = r.PaymentMethod,
                TotalAmount = r.TotalAmount,
                StatusText = r.IsReversed ? "Reversed" : "Active",
            }).Where(r => !string.Equals(r.StatusText, "Reversed", StringComparison.OrdinalIgnoreCase)).ToList();
            TxtStatus.Text = $"Loaded {Grid.Items.Count} active receipt(s). Double-click or use Amend Selected.";
        }
        catch (Exception ex)
        {
            // Clearing the grid on failure stops a stale row from being amended.
            Grid.ItemsSource = null;
            TxtStatus.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private void BtnAmend_Click(object sender, RoutedEventArgs e)
    {
        OpenAmendDialog();
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        OpenAmendDialog();
    }

    private void OpenAmendDialog()
    {
        // Double-click and the Amend button both land here, so an empty selection must be caught
        // in this one place.
        if (Grid.SelectedItem is not Row row)
        {
            MessageBox.Show(this, "Select a receipt to amend.", "Amend Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var dialog = App.ReceiveCustomerPaymentDialogFactory(this);
        // The amend context reaches the dialog only through its Tag.
        dialog.Tag = new AmendReceiptContext(row.CustomerId, row.CustomerCode, row.ReceiptReference);
        dialog.Title = $"Amend Payment — {row.ReceiptReference}";
        dialog.ShowDialog();
        // The list reloads whatever the dialog's result, without awaiting; LoadAsync reports its
        // own errors.
        _ = LoadAsync();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Grid projection with the receipt date pre-formatted as yyyy-MM-dd and the reversal flag
    /// turned into text.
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

    /// <summary>
    /// Identifies the customer and the receipt being amended for the payment dialog.
    /// </summary>
    public sealed record AmendReceiptContext(Guid CustomerId, string CustomerCode, string OriginalReceiptReference);
}
