/*
 * Value record for one row; gross, rate, withheld and net amounts are stored as supplied,
 * unchecked.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record DwtWithholdingLineDto(
    DateTime DocumentDate,
    string Reference,
    string Counterparty,
    string IncomeType,
    decimal GrossAmount,
    decimal WithholdingRatePercent,
    decimal WithholdingAmount,
    decimal NetAmount);
