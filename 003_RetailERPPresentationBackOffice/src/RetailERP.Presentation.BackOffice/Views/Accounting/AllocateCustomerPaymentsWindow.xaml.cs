/*
 * Lets a back-office user look up a customer by code, list that customer's unallocated receipts
 * and outstanding invoices, spread one receipt across invoices, and post the result.
 * LoadCustomerAsync refills two observable collections bound to the grids. Selecting a receipt
 * sets _selectedReceipt, which the Allocate All, running-total and Post paths all read. Each
 * invoice row raises change notifications that recompute the total shown against the selected
 * receipt's available amount. Posting needs a loaded customer and a selected receipt; it checks
 * permission, sends the non-zero rows to the allocation use case and then reloads.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class AllocateCustomerPaymentsWindow : Window
{
    /// <summary>
    /// Set only after a successful lookup, and stays Guid.Empty until then. Posting sends it
    /// together with the selected receipt's reference.
    /// </summary>
    private Guid _customerId;
    /// <summary>
    /// Both collections are bound to the grids once in the constructor. They are refilled in place
    /// with Clear and Add, so the grids keep the same source.
    /// </summary>
    private readonly ObservableCollection<ReceiptRow> _receipts = new();
    private readonly ObservableCollection<InvoiceAllocRow> _invoices = new();
    /// <summary>
    /// Null whenever no receipt row is selected, including right after each reload.
    /// </summary>
    private ReceiptRow? _selectedReceipt;

    public AllocateCustomerPaymentsWindow()
    {
        InitializeComponent();
        RetailERP.Presentation.BackOffice.Help.HelpContextHelper.Attach(this, "allocate-payments");
        DgReceipts.ItemsSource = _receipts;
        DgInvoices.ItemsSource = _invoices;
        foreach (var inv in _invoices)
            inv.PropertyChanged += (_, _) => RefreshAllocationTotal();
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadCustomerAsync();

    private async Task LoadCustomerAsync()
    {
        var code = TxtCustomerCode.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code))
        {
            MessageBox.Show(this, "Enter a customer code.", "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // A fresh DI scope per load limits scoped services such as the unit of work to this
            // call. Disposing the scope at the end of the try releases them.
            using var scope = App.Services.CreateScope();
            var uow = scope.ServiceProvider.GetRequiredService<RetailERP.Application.Abstractions.Persistence.IUnitOfWork>();
            var useCase = scope.ServiceProvider.GetRequiredService<AllocateCustomerReceiptToInvoices>();
            // ConfigureAwait(true) resumes on the UI thread, which the control and collection
            // updates below require.
            var customer = await uow.Customers.GetByCodeAsync(code).ConfigureAwait(true);
            if (customer is null)
            {
                MessageBox.Show(this, $"Customer '{code}' was not found.", "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _customerId = customer.Id;
            TxtCustomerName.Text = $"{customer.CustomerCode} — {customer.DisplayName}";

            var receipts = await useCase.GetUnallocatedReceiptsAsync(_customerId).ConfigureAwait(true);
            _receipts.Clear();
            foreach (var r in receipts)
            {
                // Amounts are formatted with N2 for display. UnallocatedAmount is also kept as a
                // decimal because the allocation arithmetic needs the raw value.
                _receipts.Add(new ReceiptRow
                {
                    CustomerId = r.CustomerId,
                    ReceiptReference = r.ReceiptReference,
                    ReceiptDateText = r.ReceiptDateUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                    PaymentMethod = r.PaymentMethod,
                    ReceiptAmountText = r.ReceiptAmount.ToString("N2"),
                    AllocatedAmountText = r.AllocatedAmount.ToString("N2"),
                    UnallocatedAmountText = r.UnallocatedAmount.ToString("N2"),
                    UnallocatedAmount = r.UnallocatedAmount,
                    Source = r
                });
            }

            var invoices = await uow.Customers.GetCustomerOutstandingInvoicesAsync(_customerId).ConfigureAwait(true);
            _invoices.Clear();
            foreach (var inv in invoices)
            {
                var row = new InvoiceAllocRow
                {
                    InvoiceId = inv.InvoiceId,
                    InvoiceNumber = inv.InvoiceNumber,
                    InvoiceDate = inv.InvoiceDate,
                    OutstandingAmount = inv.OutstandingAmount
                };
                // Subscribing per row makes any edit to an allocate or discount amount refresh the
                // total label at once.
                row.PropertyChanged += (_, _) => RefreshAllocationTotal();
                _invoices.Add(row);
            }

            // Selection is reset because the previously selected row object is no longer in the
            // refilled list.
            _selectedReceipt = null;
            TxtSelectedReceipt.Text = string.Empty;
            TxtUnallocatedSummary.Text = $"{_receipts.Count} unallocated receipt(s)";
            RefreshAllocationTotal();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DgReceipts_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _selectedReceipt = DgReceipts.SelectedItem as ReceiptRow;
        TxtSelectedReceipt.Text = _selectedReceipt is null
            ? string.Empty
            : $"Selected receipt {_selectedReceipt.ReceiptReference} — unallocated {_selectedReceipt.UnallocatedAmount:N2}";
        RefreshAllocationTotal();
    }

    private void BtnAllocateAll_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReceipt is null)
        {
            MessageBox.Show(this, "Select an unallocated receipt first.", "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Zeroing first means a repeated click starts fresh. Without it, new amounts would sit on
        // top of earlier amounts or discounts.
        foreach (var inv in _invoices)
        {
            inv.AllocateAmount = 0;
            inv.DiscountAmount = 0;
        }

        // Amounts are filled greedily in list order. For example, with 150 unallocated and
        // invoices outstanding 100 then 80, the first row gets 100. That leaves 50, so the second
        // row gets 50 and the loop ends.
        var remaining = _selectedReceipt.UnallocatedAmount;
        foreach (var inv in _invoices)
        {
            // Stops once the remainder is at or below 0.01, so a residue of a cent or less is not
            // spread onto the next invoice.
            if (remaining <= 0.01m)
                break;
            var apply = Math.Min(remaining, inv.OutstandingAmount);
            inv.AllocateAmount = apply;
            remaining -= apply;
        }

        RefreshAllocationTotal();
    }

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        foreach (var inv in _invoices)
        {
            inv.AllocateAmount = 0;
            inv.DiscountAmount = 0;
        }
        RefreshAllocationTotal();
    }

    private void RefreshAllocationTotal()
    {
        // Discounts count toward the total alongside cash. Allocating 100 with a 5 discount shows
        // 105 against the receipt's available amount, and with no receipt selected the available
        // amount shows 0.
        var total = _invoices.Sum(x => x.AllocateAmount + x.DiscountAmount);
        var available = _selectedReceipt?.UnallocatedAmount ?? 0;
        TxtAllocationTotal.Text = $"Allocating {total:N2} of {available:N2} available";
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        // The permission check runs before any validation, so an unauthorised user gets no
        // further.
        if (!App.Services.GetRequiredService<PermissionEvaluator>().Can(CurrentUserSession.Current, "allocation.allocate_entries"))
        {
            MessageBox.Show(this, "You do not have permission to allocate receipt entries.", "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_selectedReceipt is null)
        {
            MessageBox.Show(this, "Select an unallocated receipt first.", "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Rows with neither a positive allocation nor a positive discount are left out, so a zero
        // or negative entry on its own sends nothing.
        var allocations = _invoices
            .Where(x => x.AllocateAmount > 0 || x.DiscountAmount > 0)
            .Select(x => new CustomerReceiptAllocationDto(
                x.InvoiceId,
                x.InvoiceNumber,
                x.InvoiceDate,
                x.OutstandingAmount,
                x.AllocateAmount,
                x.DiscountAmount))
            .ToList();

        if (allocations.Count == 0)
        {
            MessageBox.Show(this, "Enter at least one allocation amount.", "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabling the button while awaiting stops a second click from posting the same
        // allocation twice. The finally block re-enables it whether the post succeeds or throws.
        BtnPost.IsEnabled = false;
        try
        {
            using var scope = App.Services.CreateScope();
            var useCase = scope.ServiceProvider.GetRequiredService<AllocateCustomerReceiptToInvoices>();
            await useCase.ExecuteAsync(_customerId, _selectedReceipt.ReceiptReference, allocations, CancellationToken.None).ConfigureAwait(true);
            MessageBox.Show(this, "Allocation posted successfully.", "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloading fetches fresh balances from storage and clears the selection, so the next
            // allocation starts from updated figures.
            await LoadCustomerAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Allocate Payments", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Display row for one receipt. Its text fields are preformatted for the grid,
    /// UnallocatedAmount drives the calculations, and Source keeps the use case's record.
    /// </summary>
    private sealed class ReceiptRow
    {
        public Guid CustomerId { get; init; }
        public string ReceiptReference { get; init; } = string.Empty;
        public string ReceiptDateText { get; init; } = string.Empty;
        public string PaymentMethod { get; init; } = string.Empty;
        public string ReceiptAmountText { get; init; } = string.Empty;
        public string AllocatedAmountText { get; init; } = string.Empty;
        public string UnallocatedAmountText { get; init; } = string.Empty;
        public decimal UnallocatedAmount { get; init; }
        public AllocateCustomerReceiptToInvoices.UnallocatedReceipt Source { get; init; } = null!;
    }

    /// <summary>
    /// Editable invoice row. Only AllocateAmount and DiscountAmount raise notifications; the other
    /// values are fixed by init when the row is built.
    /// </summary>
    private sealed class InvoiceAllocRow : INotifyPropertyChanged
    {
        private decimal _allocate;
        private decimal _discount;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter notifies under its
        /// own name without passing a string.
        /// </summary>
        private void Notify([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public Guid InvoiceId { get; init; }
        public string InvoiceNumber { get; init; } = string.Empty;
        public DateTime InvoiceDate { get; init; }
        public string InvoiceDateText => InvoiceDate.ToLocalTime().ToString("yyyy-MM-dd");
        public decimal OutstandingAmount { get; init; }
        public string OutstandingText => OutstandingAmount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);

        public decimal AllocateAmount
        {
            get => _allocate;
            // Notifies on every set, even when the value is unchanged, so each assignment triggers
            // a total refresh through the subscription made at load.
            set { _allocate = value; Notify(); }
        }

        public decimal DiscountAmount
        {
            get => _discount;
            set { _discount = value; Notify(); }
        }
    }
}
