/*
 * Quotations window holding one QuotationView made with the window. CreateView returns that same
 * instance, so the forwarded import and load calls act on the view the base window receives.
 */
namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>The sales order window hosting a <see cref="QuotationView"/>.</summary>
public sealed class QuotationWindow : SalesOrderWindow
{
    private readonly QuotationView _quotationView = new();

    public QuotationWindow()
    {
        Title = "Quotations";
    }

    protected override SalesOrderView CreateView() => _quotationView;

    public Task ApplySupplierQuoteImportAsync(IReadOnlyList<SupplierQuoteImportService.MappedQuoteLine> lines)
        => _quotationView.ApplySupplierQuoteImportAsync(lines);

    public Task LoadQuotationByIdAsync(Guid quotationId)
        => _quotationView.LoadQuotationByIdAsync(quotationId);
}
