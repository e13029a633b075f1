/*
 * Static pass-throughs: Round2 defers to VatMath, and CalculateLine forwards to
 * SalesLineTotalsCalculator for a line's excluding-tax, tax and including-tax totals.
 */
using RetailERP.Application.Pricing;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

internal static class InvoiceTotalsCalculator
{
    internal static decimal Round2(decimal value)
    {
        return VatMath.Round2(value);
    }
    
    internal static void CalculateLine(
        decimal quantity,
        decimal priceIncl,
        decimal priceIncl2,
        decimal discount,
        SalesDocumentVatState vatState,
        bool productVatApplicable,
        out decimal totalExcl,
        out decimal tax,
        out decimal totalIncl)
    {
        (totalExcl, tax, totalIncl) = SalesLineTotalsCalculator.CalculateLine(
            quantity,
            priceIncl,
            priceIncl2,
            discount,
            productVatApplicable,
            vatState);
    }
}
