using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.FixedAssets;

namespace RetailERP.Application.UseCases.Compliance;

/// <summary>
/// Illustrative income tax from income statement + fixed company tax rate + capital allowances from the fixed-asset register.
/// Not tax advice — non-deductible expenses are user input; leave zero until supported elsewhere.
/// </summary>
public sealed class GetTaxComputationWorksheet
{
    /// <summary>Company tax rate in percent applied to taxable income.</summary>
    private const decimal DefaultCompanyTaxRate = 27m;

    private readonly GetIncomeStatement _incomeStatement;
    private readonly ICompanySettingsRepository _companySettings;
    private readonly GetFixedAssetCapitalAllowancesForYear _fixedAssetAllowances;

    public GetTaxComputationWorksheet(
        GetIncomeStatement incomeStatement,
        ICompanySettingsRepository companySettings,
        GetFixedAssetCapitalAllowancesForYear fixedAssetAllowances)
    {
        _incomeStatement = incomeStatement;
        _companySettings = companySettings;
        _fixedAssetAllowances = fixedAssetAllowances ?? throw new ArgumentNullException(nameof(fixedAssetAllowances));
    }

    /// <summary>
    /// When <paramref name="capitalAllowancesOverride"/> is null, the deducted capital allowances use the fixed-asset schedule total for the year.
    /// Non-null override sets the deduction amount directly; the schedule total is still reported alongside the difference.
    /// </summary>
    public async Task<TaxComputationWorksheetDto> ExecuteAsync(
        int financialYear,
        decimal nonDeductibleExpenses = 0m,
        decimal? capitalAllowancesOverride = null,
        CancellationToken ct = default)
    {
        var income = await _incomeStatement.ExecuteAsync(financialYear, ct).ConfigureAwait(false);
        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);

        // The schedule total is loaded even when an override is given, because it is reported next
        // to the override.
        var allowanceOut = await _fixedAssetAllowances.ExecuteAsync(financialYear, ct).ConfigureAwait(false);

        decimal overrideDifference;
        if (capitalAllowancesOverride.HasValue)
        {
            // The difference is override minus schedule, e.g. 120,000 − 100,000 = 20,000.
            overrideDifference = capitalAllowancesOverride.Value - allowanceOut;
        }
        else
        {
            overrideDifference = 0m;
        }

        var allowanceApplied = capitalAllowancesOverride ?? allowanceOut;

        var profitBeforeTax = income.NetProfitOrLoss;
        // Example: 500,000 + 10,000 − 100,000 = 410,000 taxable, which gives 110,700.00 tax at
        // 27%. A negative taxable amount gives a negative tax figure.
        var taxable = profitBeforeTax + nonDeductibleExpenses - allowanceApplied;

        var rate = DefaultCompanyTaxRate;
        var tax = Math.Round(taxable * rate / 100m, 2, MidpointRounding.AwayFromZero);

        return new TaxComputationWorksheetDto(
            financialYear,
            settings?.TradingName,
            profitBeforeTax,
            nonDeductibleExpenses,
            allowanceApplied,
            allowanceOut,
            overrideDifference,
            taxable,
            rate,
            tax);
    }
}
