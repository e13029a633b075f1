/*
 * Grid row for one sales order line that raises PropertyChanged on every setter so the grid
 * refreshes. Prices are kept VAT-inclusive. PriceEx is never stored: it is worked out from
 * UnitPriceIncl and the shared SalesDocumentVatState each time it is read. The line totals are not
 * kept in step automatically; they change only when Recalculate is called.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RetailERP.Application.Pricing;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>Editable line of the sales order grid (grdLines); prices are VAT-inclusive.</summary>
public sealed class SalesOrderLineRow : INotifyPropertyChanged
{
    /// <summary>
    /// Shared with the document, so a change to its registration or rate shows up in PriceEx the
    /// next time it is read.
    /// </summary>
    private readonly SalesDocumentVatState _vatState;

    private Guid _productId;
    private string _itemNumber = string.Empty;
    private string _description = string.Empty;
    private decimal _quantity;
    private decimal _priceIncl;
    private decimal _priceIncl2;
    private decimal _discount;
    private decimal _totalExcl;
    private decimal _tax;
    private decimal _totalIncl;
    /// <summary>
    /// New rows count as VAT-applicable until the product says otherwise.
    /// </summary>
    private bool _vatApplicable = true;

    public SalesOrderLineRow(SalesDocumentVatState vatState)
    {
        _vatState = vatState ?? throw new ArgumentNullException(nameof(vatState));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ProductId
    {
        get => _productId;
        set { _productId = value; OnPropertyChanged(); }
    }

    public string ItemNumber
    {
        get => _itemNumber;
        // Null is stored as an empty string, so bindings and lookups never see null.
        set { _itemNumber = value ?? string.Empty; OnPropertyChanged(); }
    }

    public string Gr
    {
        get => _description;
        set { _description = value ?? string.Empty; OnPropertyChanged(); }
    }

    public decimal Quantity
    {
        get => _quantity;
        set { _quantity = value; OnPropertyChanged(); }
    }

    public decimal PriceIncl
    {
        get => _priceIncl;
        // Also raises PriceEx and UnitPriceIncl, because both are computed from this value and
        // have no setter of their own that would notify.
        set { _priceIncl = value; OnPropertyChanged(); OnPriceChanged(); }
    }

    public decimal PriceIncl2
    {
        get => _priceIncl2;
        set { _priceIncl2 = value; OnPropertyChanged(); OnPriceChanged(); }
    }

    /// <summary>Unit price excluding VAT (price column of a VAT-registered document).</summary>
    public decimal PriceEx
    {
        // Reads UnitPriceIncl rather than PriceIncl, so a row with PriceIncl 0 and PriceIncl2 115
        // shows the excluding price of 115.
        get => VatMath.ExclFromIncl(UnitPriceIncl, _vatState.IsVatRegistered, _vatState.VatRateDecimal, VatApplicable);
        // Writes only PriceIncl, and that setter raises the change notifications; PriceIncl2 is
        // left untouched.
        set => PriceIncl = VatMath.InclFromExcl(value, _vatState.IsVatRegistered, _vatState.VatRateDecimal, VatApplicable);
    }

    /// <summary>Unit price including VAT that the line totals use.</summary>
    public decimal UnitPriceIncl => PriceIncl != 0 ? PriceIncl : PriceIncl2;

    /// <summary>Line discount percent (0–100).</summary>
    public decimal Discount
    {
        get => _discount;
        set { _discount = value; OnPropertyChanged(); }
    }

    public decimal TotalExcl
    {
        get => _totalExcl;
        set { _totalExcl = value; OnPropertyChanged(); }
    }

    public decimal Tax
    {
        get => _tax;
        set { _tax = value; OnPropertyChanged(); }
    }

    public decimal TotalIncl
    {
        get => _totalIncl;
        set { _totalIncl = value; OnPropertyChanged(); }
    }

    /// <summary>Whether the product carries VAT; the document's VAT state decides if it is charged.</summary>
    public bool VatApplicable
    {
        get => _vatApplicable;
        set { _vatApplicable = value; OnPropertyChanged(); OnPriceChanged(); }
    }

    /// <summary>
    /// Editing Quantity, Discount or a price does not update the totals, so callers must run this
    /// after each edit. Both price fields and the VAT state are passed on, and the calculator
    /// decides which price to use.
    /// </summary>
    public void Recalculate()
    {
        (TotalExcl, Tax, TotalIncl) = SalesLineTotalsCalculator.CalculateLine(
            Quantity,
            PriceIncl,
            PriceIncl2,
            Discount,
            VatApplicable,
            _vatState);
    }

    /// <summary>
    /// Used by every setter whose value feeds the computed price properties, including
    /// VatApplicable.
    /// </summary>
    private void OnPriceChanged()
    {
        OnPropertyChanged(nameof(PriceEx));
        OnPropertyChanged(nameof(UnitPriceIncl));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
