namespace RetailERP.Application.Dtos.Compliance;

/// <summary>
/// SA income tax computation worksheet for one financial year — traceable build-up from accounting
/// profit → non-deductible add-backs → capital allowances → taxable income → tax at company rate.
/// </summary>
/// <param name="FinancialYear">The SA financial year the worksheet covers.</param>
/// <param name="CompanyName">Company name for the report header.</param>
/// <param name="AccountingProfitBeforeTax">Accounting (book) profit before tax for the year.</param>
/// <param name="NonDeductibleExpenses">Total non-deductible expenses added back.</param>
/// <param name="CapitalAllowances">Total capital allowances deducted from taxable income.</param>
/// <param name="CapitalAllowancesFromFixedAssets">Portion of <paramref name="CapitalAllowances"/> from the fixed-asset register.</param>
/// <param name="CapitalAllowancesManualAdjustment">Portion of <paramref name="CapitalAllowances"/> arising from manual adjustments.</param>
/// <param name="EstimatedTaxableIncome">Profit before tax + non-deductible add-backs − capital allowances.</param>
/// <param name="CompanyTaxRatePercent">The company rate the estimate was computed at.</param>
/// <param name="EstimatedIncomeTaxPayable">Estimated income tax payable = taxable income × company rate.</param>
public sealed record TaxComputationWorksheetDto(
    int FinancialYear,
    string CompanyName,
    decimal AccountingProfitBeforeTax,
    decimal NonDeductibleExpenses,
    decimal CapitalAllowances,
    decimal CapitalAllowancesFromFixedAssets,
    decimal CapitalAllowancesManualAdjustment,
    decimal EstimatedTaxableIncome,
    decimal CompanyTaxRatePercent,
    decimal EstimatedIncomeTaxPayable);
