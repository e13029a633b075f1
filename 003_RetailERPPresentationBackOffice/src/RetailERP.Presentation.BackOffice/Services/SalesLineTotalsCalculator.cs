/*
 * Adapts a SalesDocumentVatState to SalesTransactionLineTotals.CalculateLine by unpacking its
 * registration flag and rate; all line arithmetic happens there.
 */
using RetailERP.Application.Pricing;

namespace RetailERP.Presentation.BackOffice.Services;

public static class SalesLineTotalsCalculator
{
    /// <summary>
    /// vatRateOverride is passed through unchanged, beside the state's rate.
    /// </summary>
    public static (decimal unitPriceEx, decimal discountedLineTotal, decimal vatAmount) CalculateLine(
        decimal quantity,
        decimal priceIncl,
        decimal priceIncl2,
        decimal discountPercent,
        bool productVatApplicable,
        SalesDocumentVatState vatState,
        decimal? vatRateOverride = null) =>
        SalesTransactionLineTotals.CalculateLine(
            quantity,
            priceIncl,
            priceIncl2,
            discountPercent,
            productVatApplicable,
            vatState.IsVatRegistered,
            vatState.VatRateDecimal,
            vatRateOverride);
}
