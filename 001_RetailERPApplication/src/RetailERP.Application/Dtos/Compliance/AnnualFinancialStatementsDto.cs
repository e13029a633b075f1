/*
 * Holds a company's statement totals for one financial year, with account lines grouped by
 * section.
 */
namespace RetailERP.Application.Dtos.Compliance;

/// <summary>
/// Totals are stored as passed in; nothing here checks them against their line lists.
/// </summary>
public sealed record AnnualFinancialStatementsDto(
    int FinancialYear,
    string CompanyName,
    decimal TotalRevenue,
    decimal TotalExpenses,
    decimal NetProfitOrLoss,
    decimal TotalAssets,
    decimal TotalLiabilities,
    decimal TotalEquity,
    IReadOnlyList<FinancialStatementLineDto> RevenueLines,
    IReadOnlyList<FinancialStatementLineDto> ExpenseLines,
    IReadOnlyList<FinancialStatementLineDto> AssetLines,
    IReadOnlyList<FinancialStatementLineDto> LiabilityLines,
    IReadOnlyList<FinancialStatementLineDto> EquityLines);
