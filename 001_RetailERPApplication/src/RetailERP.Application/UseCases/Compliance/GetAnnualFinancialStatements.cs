/*
 * Builds one financial year's annual statements by running the income-statement and balance-sheet
 * use cases for that year and reading the company settings, then putting their totals and
 * per-account rows into one DTO. The three reads run one after another, each awaited before the
 * next starts. Rows from both sources are converted into a single line shape, so the revenue,
 * expense, asset, liability and equity sections share one format.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Application.UseCases.Compliance;

/// <summary>
/// Income statement and balance sheet for one financial year.
/// </summary>
public sealed class GetAnnualFinancialStatements
{
    private readonly GetIncomeStatement _incomeStatement;
    private readonly GetBalanceSheet _balanceSheet;
    private readonly ICompanySettingsRepository _companySettings;

    public GetAnnualFinancialStatements(
        GetIncomeStatement incomeStatement,
        GetBalanceSheet balanceSheet,
        ICompanySettingsRepository companySettings)
    {
        _incomeStatement = incomeStatement;
        _balanceSheet = balanceSheet;
        _companySettings = companySettings;
    }

    public async Task<AnnualFinancialStatementsDto> ExecuteAsync(int financialYear, CancellationToken ct = default)
    {
        var income = await _incomeStatement.ExecuteAsync(financialYear, ct).ConfigureAwait(false);
        var balance = await _balanceSheet.ExecuteAsync(financialYear, ct).ConfigureAwait(false);
        // Settings may come back null; the trading name is then passed on as null rather than
        // throwing.
        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);

        return new AnnualFinancialStatementsDto(
            financialYear,
            settings?.TradingName,
            income.TotalRevenue,
            income.TotalExpenses,
            income.NetProfitOrLoss,
            balance.TotalAssets,
            balance.TotalLiabilities,
            balance.TotalEquity,
            income.RevenueRows.Select(Map).ToList(),
            income.ExpenseRows.Select(Map).ToList(),
            balance.AssetRows.Select(Map).ToList(),
            balance.LiabilityRows.Select(Map).ToList(),
            balance.EquityRows.Select(Map).ToList());
    }

    /// <summary>
    /// The two overloads exist because each use case has its own nested Row type; both copy code,
    /// name and net amount unchanged.
    /// </summary>
    private static FinancialStatementLineDto Map(GetIncomeStatement.Row row)
        => new(row.AccountCode, row.AccountName, row.NetAmount);

    private static FinancialStatementLineDto Map(GetBalanceSheet.Row row)
        => new(row.AccountCode, row.AccountName, row.NetAmount);
}
