/*
 * A WPF window that builds a customer credit note and posts it as a command through
 * PostCustomerCreditNoteHandler. When the window loads it fetches the default VAT rate, the
 * customer list and a suggested number, and it can prefill the lines from an existing invoice.
 * Picking a customer fills the invoice list with that customer's invoices plus open take-on
 * invoices, whose outstanding amounts are kept in _openTakeOnInvoices for checks at posting time.
 * Posting validates the lines, may ask for returned serial numbers, sends the command, and then
 * offers to print and email. The Lines collection is the shared state behind the grid, the totals
 * and the command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Sales;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class CustomerCreditNoteWindow : Window
{
    /// <summary>
    /// Bound to the grid. Adds and removes refresh the totals through CollectionChanged, and each
    /// line refreshes them again when it is edited, because a PropertyChanged handler is attached
    /// wherever lines are created.
    /// </summary>
    public ObservableCollection<CreditNoteLineVm> Lines { get; } = new();

    private Guid? _defaultVatCodeId;
    /// <summary>
    /// Fallback rate of 0.15, kept until OnLoaded finds a default active tax rate. New lines use
    /// it, and ResolveVatRateForLineAsync falls back to it.
    /// </summary>
    private decimal _defaultVatRate = 0.15m;

    // Take-on invoices this customer's credit notes can target — drives the take-on confirmation
    private readonly Dictionary<Guid, Application.Dtos.Accounting.CustomerOutstandingInvoiceDto> _openTakeOnInvoices = new();
    private readonly string _currentUserId;
    /// <summary>
    /// When set, the customer and invoice combos are locked and CmbCustomer_SelectionChanged
    /// returns at once, so the prefilled invoice stays selected.
    /// </summary>
    private readonly Guid? _prefilledInvoiceId;
    /// <summary>
    /// Stays 0 unless an invoice was prefilled. A value of 0 turns off MarkInvoiceFullyCredited
    /// when posting.
    /// </summary>
    private decimal _sourceInvoiceTotal;

    public CustomerCreditNoteWindow(string currentUserId, Guid? invoiceId = null)
    {
        _currentUserId     = currentUserId;
        _prefilledInvoiceId = invoiceId;
        InitializeComponent();
        DataContext = this;
        DgLines.ItemsSource = Lines;
        // Covers Add, Remove and Clear. Edits inside a line are covered by each line's own
        // PropertyChanged handler.
        Lines.CollectionChanged += (_, _) => RefreshTotals();

        DpDate.SelectedDate = DateTime.Today;
        // Database work runs in the async Loaded handler, so the constructor itself does no I/O.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Each call returns a new context that the caller owns and disposes with using.
    /// </summary>
    private static RetailErpDbContext CreateDb()
    {
        var connStr = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
        return new RetailErpDbContext(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connStr).Options);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            using var db = CreateDb();

            // RatePercent is stored as a percentage, so 15 becomes 0.15.
            var defaultRate = await db.TaxRates.FirstOrDefaultAsync(t => t.IsDefault && t.IsActive);
            if (defaultRate is not null)
            {
                _defaultVatRate = defaultRate.RatePercent / 100m;
                _defaultVatCodeId = defaultRate.Id;
            }

            var customers = await db.Customers.OrderBy(c => c.DisplayName)
                .Select(c => new CustomerLookup(c.Id, c.DisplayName)).ToListAsync();

            CmbCustomer.ItemsSource = customers;

            // The suggested number comes from the newest header by CreatedUtc. For example,
            // "CN-000041" parses to 41 and shows "CN-000042". A missing, unprefixed or unparsable
            // number restarts at "CN-000001". The text is not put into the command.
            var lastNumber = await db.CustomerCreditNoteHeaders
                .OrderByDescending(x => x.CreatedUtc)
                .Select(x => x.CreditNoteNumber)
                .FirstOrDefaultAsync();
            var nextNum = 1;
            if (lastNumber is not null && lastNumber.StartsWith("CN-"))
                if (int.TryParse(lastNumber[3..], out var n)) nextNum = n + 1;
            TxtCnNumber.Text = $"CN-{nextNum:D6}";

            if (_prefilledInvoiceId.HasValue)
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, because
                // LoadFromInvoiceAsync sets controls directly.
                await LoadFromInvoiceAsync(db, _prefilledInvoiceId.Value).ConfigureAwait(true);
            }
        }
        catch (Exception ex) { MessageBox.Show($"Error loading form data: {ex.Message}", "Error"); }
    }

    private async Task LoadFromInvoiceAsync(RetailErpDbContext db, Guid invoiceId)
    {
        var invoice = await db.Invoices
            .Include(i => i.Lines)
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == invoiceId);

        // An unknown id returns before the combos are disabled, so the form stays blank and
        // editable.
        if (invoice is null) return;

        _sourceInvoiceTotal = invoice.Total;

        Title = $"Credit Note — Invoice {invoice.InvoiceNumber}";
        TxtReason.Text = $"Reversal of invoice {invoice.InvoiceNumber}";

        // Setting SelectedValue raises SelectionChanged, but that handler exits because an invoice
        // was prefilled. That is why the invoice list is filled explicitly on the next line.
        CmbCustomer.SelectedValue = invoice.CustomerId;
        await PopulateInvoiceListAsync(db, invoice.CustomerId).ConfigureAwait(true);
        CmbOrigInvoice.SelectedValue = invoice.Id;

        CmbCustomer.IsEnabled = false;
        CmbOrigInvoice.IsEnabled = false;

        var productIds = invoice.Lines.Select(l => l.ProductId).Where(id => id != Guid.Empty).Distinct().ToList();
        var products = productIds.Count == 0
            ? new Dictionary<Guid, ProductEntity>()
            : await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id).ConfigureAwait(true);

        Lines.Clear();
        foreach (var line in invoice.Lines.OrderBy(l => l.LineNumber))
        {
            // A zero or negative invoice quantity becomes 1. This keeps the unit price division
            // defined and lets the line pass the posting check for quantity above zero.
            var qty = line.Quantity <= 0 ? 1m : line.Quantity;
            var rate = await ResolveVatRateForLineAsync(db, line, products).ConfigureAwait(true);
            var inclusiveUnit = qty == 0 ? 0m : line.LineTotal / qty;
            // Invoice line totals are treated as VAT-inclusive and turned back into a net unit
            // price. For example, LineTotal 115, quantity 1 and rate 0.15 give 115 / 1.15 =
            // 100.0000, rounded to 4 places.
            var netUnit = rate > 0m ? Math.Round(inclusiveUnit / (1m + rate), 4, MidpointRounding.AwayFromZero) : inclusiveUnit;
            // VatRate is assigned before Quantity and UnitPrice on purpose. Only those last two
            // setters call Recalc, so the rate must already be in place when VAT is computed.
            var vm = new CreditNoteLineVm
            {
                ProductId   = line.ProductId != Guid.Empty ? line.ProductId : null,
                Description = string.IsNullOrWhiteSpace(line.Description) ? line.ProductCode : line.Description,
                VatRate     = rate,
                Quantity    = qty,
                UnitPrice   = netUnit,
                VatCodeId   = line.VatCodeId ?? _defaultVatCodeId,
            };
            // The handler is attached before Add, so later edits update the totals. Add itself
            // triggers a refresh through CollectionChanged.
            vm.PropertyChanged += (_, _) => RefreshTotals();
            Lines.Add(vm);
        }
        RefreshTotals();
    }

    private async Task<decimal> ResolveVatRateForLineAsync(
        RetailErpDbContext db,
        InvoiceLineEntity line,
        IReadOnlyDictionary<Guid, ProductEntity> products)
    {
        // Resolution order: first the rate of the line's own tax code, then 0 if the product is
        // marked as not VAT-applicable, otherwise the default rate. Each line with a code runs its
        // own query.
        if (line.VatCodeId is not null)
        {
            var taxRate = await db.TaxRates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == line.VatCodeId.Value);
            if (taxRate is not null)
                return taxRate.RatePercent / 100m;
        }

        if (line.ProductId != Guid.Empty && products.TryGetValue(line.ProductId, out var product) && !product.VatApplicable)
            return 0m;

        return _defaultVatRate;
    }

    private async Task PopulateInvoiceListAsync(RetailErpDbContext db, Guid customerId)
    {
        // Only this customer's own invoices plus their take-on invoices are valid against.
        var invoices = await db.Invoices
            .Where(i => i.CustomerId == customerId)
            .OrderByDescending(i => i.InvoiceDate)
            .Select(i => new InvoiceLookup(i.Id, i.InvoiceNumber))
            .ToListAsync();

        // Cleared on every repopulation, so a take-on invoice from the previously selected
        // customer cannot trigger the take-on checks.
        _openTakeOnInvoices.Clear();
        using (var scope = App.Services.CreateScope())
        {
            var customerRepo = scope.ServiceProvider.GetRequiredService<ICustomerRepository>();
            var open = await customerRepo.GetCustomerOutstandingInvoicesAsync(customerId).ConfigureAwait(true);
            // Only outstanding invoices whose number passes the take-on check are added. Their
            // label shows the open amount, and the DTO is kept for the cap on the credit amount.
            foreach (var inv in open.Where(x => Application.Accounting.TakeOnDocuments.IsTakeOnDisplayNumber(x.InvoiceNumber)))
            {
                _openTakeOnInvoices[inv.InvoiceId] = inv;
                invoices.Add(new InvoiceLookup(inv.InvoiceId,
                    $"{inv.InvoiceNumber}  (previous system, R {inv.OutstandingAmount:N2} open)"));
            }
        }

        CmbOrigInvoice.ItemsSource = invoices;
    }

    internal async void CmbCustomer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keep the prefilled source invoice selectable.
        if (_prefilledInvoiceId.HasValue) return;

        // Cleared first, so an invoice from the previous customer cannot stay selected when the
        // new customer has no invoices or the load fails.
        CmbOrigInvoice.ItemsSource = null;
        if (CmbCustomer.SelectedValue is not Guid customerId) return;
        try
        {
            using var db = CreateDb();
            await PopulateInvoiceListAsync(db, customerId).ConfigureAwait(true);
        }
        catch (Exception ex) { MessageBox.Show($"Error loading invoices: {ex.Message}", "Error"); }
    }

    private void BtnAddLine_Click(object sender, RoutedEventArgs e)
    {
        var vm = new CreditNoteLineVm { VatRate = _defaultVatRate, VatCodeId = _defaultVatCodeId };
        vm.PropertyChanged += (_, _) => RefreshTotals();
        Lines.Add(vm);
    }

    private void BtnRemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (DgLines.SelectedItem is CreditNoteLineVm sel)
            Lines.Remove(sel);
    }

    /// <summary>
    /// Sums the per-line rounded amounts, so the totals shown match the grand total computed at
    /// posting.
    /// </summary>
    private void RefreshTotals()
    {
        var sub  = Lines.Sum(l => l.LineTotal);
        var vat  = Lines.Sum(l => l.VatAmount);
        var total = sub + vat;
        TxtSubTotal.Text = sub.ToString("N2");
        TxtVat.Text      = vat.ToString("N2");
        TxtTotal.Text    = total.ToString("N2");
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        if (CmbCustomer.SelectedValue is not Guid customerId)
        { MessageBox.Show("Please select a customer.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (!Lines.Any())
        { MessageBox.Show("Add at least one line.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (Lines.Any(l => string.IsNullOrWhiteSpace(l.Description)))
        { MessageBox.Show("All lines must have a description.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // A zero unit price is rejected too, so every posted line carries a positive amount.
        if (Lines.Any(l => l.Quantity <= 0 || l.UnitPrice <= 0))
        { MessageBox.Show("Quantity and unit price must be greater than zero.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var grandTotal = Lines.Sum(l => l.LineTotal + l.VatAmount);

        // Falls back to the prefilled id when the combo has no Guid selected.
        var credInvId = CmbOrigInvoice.SelectedValue as Guid? ?? _prefilledInvoiceId;
        var touchingTakeOn = credInvId.HasValue && _openTakeOnInvoices.ContainsKey(credInvId.Value);
        if (touchingTakeOn)
        {
            var open = _openTakeOnInvoices[credInvId!.Value];
            // Half-cent tolerance on the 2-place rounded total. Against 100.00 open, 100.004
            // rounds to 100.00 and passes, while 100.01 is above 100.005 and is rejected.
            if (Math.Round(grandTotal, 2, MidpointRounding.AwayFromZero) > open.OutstandingAmount + 0.005m)
            {
                MessageBox.Show(
                    $"The credit note (R {grandTotal:N2}) is more than the amount still open on {open.InvoiceNumber} (R {open.OutstandingAmount:N2}).\n\n" +
                    "Reduce the credit note, or refund the difference to the customer separately.",
                    "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(
                    $"This credits {open.InvoiceNumber}, an invoice from your previous system.\n\n" +
                    "Sales and output VAT are reduced in the period of this credit note (not in the old system). " +
                    "Put the original tax invoice number in the Reason so the credit note refers to it.\n\nContinue?",
                    "Credit Take-On Invoice", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                return;
        }

        if (MessageBox.Show(
            $"Post credit note for R {grandTotal:N2}?\n\nStock will be returned and the customer account credited.",
            "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Returned serials are collected only when serial tracking is licensed, an original
        // invoice is known and it is not a take-on invoice. In every other case
        // SerialNumbersByProduct stays null.
        IReadOnlyDictionary<Guid, IReadOnlyList<string>>? creditNoteSerials = null;
        var originalInvoiceIdForSerials = credInvId;
        if (Licence.LicenceFeatureService.HasSerialTracking
            && originalInvoiceIdForSerials is not null
            && !touchingTakeOn)
        {
            using var dbSerial = CreateDb();
            var productIds = Lines
                .Where(l => l.ProductId.HasValue && l.ProductId.Value != Guid.Empty)
                .Select(l => l.ProductId!.Value)
                .Distinct()
                .ToList();
            if (productIds.Count > 0)
            {
                var trackInfo = await dbSerial.Products.AsNoTracking()
                    .Where(p => productIds.Contains(p.Id) && p.TrackSerialNumbers)
                    .Select(p => new { p.Id, p.Sku, p.TrackSerialNumbers })
                    .ToListAsync()
                    .ConfigureAwait(true);
                var serialCrLines = Lines
                    .Where(l => l.ProductId.HasValue)
                    .Select(l =>
                    {
                        var info = trackInfo.FirstOrDefault(p => p.Id == l.ProductId);
                        // Only lines whose product tracks serial numbers are kept. The (int) cast
                        // drops fractions, so a quantity of 2.5 asks for 2 serials.
                        return info?.TrackSerialNumbers == true
                            ? new Views.SerialNumbers.SerialReturnDialog.CreditNoteSerialLine
                            {
                                ProductId = l.ProductId!.Value,
                                Sku = info.Sku ?? string.Empty,
                                Description = l.Description,
                                Quantity = (int)l.Quantity,
                                TrackSerialNumbers = true
                            }
                            : null;
                    })
                    .OfType<Views.SerialNumbers.SerialReturnDialog.CreditNoteSerialLine>()
                    .ToList();
                if (serialCrLines.Count > 0)
                {
                    var dialogSerial = await Views.SerialNumbers.SerialReturnDialog
                        .TryCreateAsync(this, originalInvoiceIdForSerials.Value, serialCrLines)
                        .ConfigureAwait(true);
                    // A null dialog means there is nothing to prompt for, and posting goes on
                    // without serials. Cancelling the dialog, or closing it without a result,
                    // stops the post.
                    if (dialogSerial is not null)
                    {
                        if (dialogSerial.ShowDialog() != true || dialogSerial.Result is null)
                            return;
                        creditNoteSerials = dialogSerial.Result;
                    }
                }
            }
        }

        // Disabled while the post is awaited so a second click cannot post twice. The finally
        // block turns it back on.
        BtnPost.IsEnabled = false;
        try
        {
            // The invoice is marked fully credited only when it was prefilled, its total is
            // positive and the credit is within one cent of it. For example, 114.995 against
            // 115.00 qualifies.
            var markInvoiceCredited = _prefilledInvoiceId.HasValue && _sourceInvoiceTotal > 0m
                && Math.Abs(grandTotal - _sourceInvoiceTotal) < 0.01m;
            var cmd = new PostCustomerCreditNoteCommand
            {
                CustomerId            = customerId,
                CreditNoteDate        = DpDate.SelectedDate ?? DateTime.Today,
                Reason                = TxtReason.Text.Trim(),
                OriginalInvoiceId     = originalInvoiceIdForSerials,
                CreatedByUserId       = _currentUserId,
                MarkInvoiceFullyCredited = markInvoiceCredited,
                SerialNumbersByProduct = creditNoteSerials,
                Lines = Lines.Select(l => new CreditNoteLineRequest
                {
                    ProductId   = l.ProductId,
                    Description = l.Description,
                    Quantity    = l.Quantity,
                    UnitPrice   = l.UnitPrice,
                    VatCodeId   = l.VatCodeId,
                    VatRate     = l.VatRate
                }).ToList()
            };

            using var db = CreateDb();
            var handler  = new PostCustomerCreditNoteHandler(db);
            // The returned header id is what the print and email steps use to rebuild the
            // document.
            var creditNoteHeaderId = await handler.HandleAsync(cmd);

            MessageBox.Show(
                markInvoiceCredited
                    ? $"Credit note {TxtCnNumber.Text} posted and invoice marked as Credited."
                    : $"Credit note {TxtCnNumber.Text} posted successfully.",
                "Success", MessageBoxButton.OK, MessageBoxImage.Information);

            // Print and email failures are caught separately and shown as warnings, so an already
            // posted note is never reported as failed.
            if (MessageBox.Show("Do you want to print the credit note?", "Credit Note",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    await DocumentPrintService.PrintCreditNoteAsync(creditNoteHeaderId);
                }
                catch (Exception printEx)
                {
                    MessageBox.Show($"Credit note posted, but printing failed:\n{printEx.Message}",
                        "Print Credit Note", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (MessageBox.Show("Do you want to email the credit note?", "Credit Note",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    var payload = await DocumentEmailExport.BuildCreditNoteAsync(creditNoteHeaderId);
                    await Views.Shared.DocumentEmailUi.SendAsync(this, payload);
                }
                catch (Exception mailEx)
                {
                    MessageBox.Show($"Credit note posted, but email failed:\n{mailEx.Message}",
                        "Email Credit Note", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Only reached after a successful post, so the caller can tell a posted note from a
            // cancel.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // A failure in the handler leaves the window open with its lines intact, so the user
            // can try again.
            MessageBox.Show($"Error posting credit note:\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPost.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // ---- Line VM ----
    public class CreditNoteLineVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

        private string _description = string.Empty;
        public string Description { get => _description; set { _description = value; Notify(nameof(Description)); } }

        /// <summary>
        /// New lines start with quantity 1, so entering a price alone produces a line total.
        /// </summary>
        private decimal _qty = 1;
        public decimal Quantity { get => _qty; set { _qty = value; Notify(nameof(Quantity)); Recalc(); } }

        private decimal _price;
        public decimal UnitPrice { get => _price; set { _price = value; Notify(nameof(UnitPrice)); Recalc(); } }

        public decimal VatRate { get; set; }
        public Guid? VatCodeId { get; set; }
        public Guid? ProductId { get; set; }

        private decimal _lineTotal;
        public decimal LineTotal { get => _lineTotal; private set { _lineTotal = value; Notify(nameof(LineTotal)); } }

        private decimal _vatAmt;
        public decimal VatAmount { get => _vatAmt; private set { _vatAmt = value; Notify(nameof(VatAmount)); } }

        private void Recalc()
        {
            // Math.Round without a mode uses banker's rounding, so 0.125 becomes 0.12. VAT is
            // computed from the already rounded line total: 100.00 at 0.15 gives 15.00.
            LineTotal  = Math.Round(Quantity * UnitPrice, 2);
            VatAmount  = Math.Round(LineTotal * VatRate, 2);
        }
    }

    private record CustomerLookup(Guid Id, string DisplayName);
    private record InvoiceLookup(Guid Id, string InvoiceNumber);
}
