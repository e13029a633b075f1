namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>The sales order window hosting an <see cref="InvoiceView"/>.</summary>
public sealed class InvoiceWindow : SalesOrderWindow
{
    public InvoiceWindow()
    {
        Title = "Invoices";
    }

    protected override SalesOrderView CreateView() => new InvoiceView();
}
