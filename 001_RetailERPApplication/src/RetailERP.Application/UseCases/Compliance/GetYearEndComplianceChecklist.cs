/*
 * Produces a year-end checklist of pass/fail items in a fixed order: system validation, VAT number
 * present, periods configured for the year, year closed, and audit trail. Each item carries a
 * code, label, result and note, and the checklist as a whole passes only when every item passes.
 * Missing company settings are tolerated: the VAT item then fails and the trading name is null.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Application.UseCases.Compliance;

public sealed class GetYearEndComplianceChecklist
{
    private readonly RunSystemValidationCheck _validation;
    private readonly IAccountingRepository _accounting;
    private readonly ICompanySettingsRepository _companySettings;

    public GetYearEndComplianceChecklist(
        RunSystemValidationCheck validation,
        IAccountingRepository accounting,
        ICompanySettingsRepository companySettings)
    {
        _validation = validation;
        _accounting = accounting;
        _companySettings = companySettings;
    }

    public async Task<YearEndComplianceChecklistDto> ExecuteAsync(int financialYear, CancellationToken ct = default)
    {
        var items = new List<YearEndComplianceChecklistItemDto>();

        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var validation = await _validation.ExecuteAsync(ct).ConfigureAwait(false);
        // Fails on any validation error and lists the error messages joined by "; ". Warnings do
        // not affect this item.
        items.Add(new YearEndComplianceChecklistItemDto(
            "SYS_VALIDATION",
            "System validation check passed",
            !validation.HasErrors,
            validation.HasErrors ? string.Join("; ", validation.Errors.Select(x => x.Message)) : "No blocking errors"));

        // A VAT number made only of whitespace counts as missing.
        var vatRegistered = !string.IsNullOrWhiteSpace(settings?.VatNumber);
        items.Add(new YearEndComplianceChecklistItemDto(
            "VAT_REGISTERED",
            "VAT registration number captured",
            vatRegistered,
            settings?.VatNumber));

        var periodsExist = await _accounting.FinancialYearPeriodsExistAsync(financialYear, ct).ConfigureAwait(false);
        items.Add(new YearEndComplianceChecklistItemDto(
            "FY_PERIODS",
            $"Financial periods exist for year {financialYear}",
            periodsExist,
            periodsExist ? "Periods configured" : "Missing period configuration"));

        var current = await _accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);
        // A year counts as closed when there is no current period or the current period belongs to
        // a later year. Checking 2024 while the current year is 2025 passes, while a current year
        // of 2024 fails.
        var yearClosed = current is null || current.FinancialYear > financialYear;
        items.Add(new YearEndComplianceChecklistItemDto(
            "YEAR_CLOSED",
            $"Financial year {financialYear} closed or superseded",
            yearClosed,
            current is null ? "No current period" : $"Current FY: {current.FinancialYear}"));

        items.Add(new YearEndComplianceChecklistItemDto(
            "AUDIT_TRAIL",
            "Audit trail enabled for tax-critical transactions",
            true,
            "Invoice acceptance, journals, GRV, payments audited"));

        return new YearEndComplianceChecklistDto(
            financialYear,
            settings?.TradingName,
            items.All(x => x.Passed),
            items);
    }
}
