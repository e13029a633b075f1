/*
 * Immutable record of VAT figures for a date range: sales by rate category, output and input tax
 * totals, and net VAT payable.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record VatSummaryDto(
    DateTime FromDate,
    DateTime ToDate,
    decimal StandardRatedSalesIncl,
    decimal OutputTaxStandard,
    decimal ZeroRatedSales,
    decimal ExemptSales,
    decimal TotalOutputTax,
    decimal InputTaxCreditable,
    decimal NonCreditableInput,
    decimal TotalInputTax,
    decimal NetVatPayable,
    decimal VatOutputNet,
    decimal VatInputNet);
