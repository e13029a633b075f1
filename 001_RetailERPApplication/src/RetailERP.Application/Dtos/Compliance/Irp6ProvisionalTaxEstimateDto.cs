namespace RetailERP.Application.Dtos.Compliance;

/// <summary>
/// IRP6 provisional-tax estimate for the current year of assessment with three indicative period amounts
/// (not official SARS determinations).
/// </summary>
public sealed record Irp6ProvisionalTaxEstimateDto(
    int FinancialYear,
    string CompanyName,
    decimal EstimatedAnnualTaxableIncome,
    decimal EstimatedAnnualTax,
    decimal FirstPeriodEstimate,
    decimal SecondPeriodEstimate,
    decimal ThirdPeriodEstimate);
