/*
 * Builds a VAT reconciliation certificate for a date range from four sources: the VAT201 figures,
 * the output and input schedules, the VAT control-account balances in the trial balance, and the
 * system validation results. The schedule totals are compared with the VAT201 boxes within a
 * tolerance. That comparison is combined with the VAT201's own control-account flag into one
 * reconciled result. Each source is awaited in turn, so the calls run one after another rather
 * than in parallel.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Application.UseCases.Compliance;

public sealed class GetVatReconciliationCertificate
{
    private readonly GetVat201Completion _vat201;
    private readonly GetVatOutputSchedule _outputSchedule;
    private readonly GetVatInputSchedule _inputSchedule;
    private readonly RunSystemValidationCheck _validation;
    private readonly IAccountingRepository _accounting;
    private readonly ICompanySettingsRepository _companySettings;

    public GetVatReconciliationCertificate(
        GetVat201Completion vat201,
        GetVatOutputSchedule outputSchedule,
        GetVatInputSchedule inputSchedule,
        RunSystemValidationCheck validation,
        IAccountingRepository accounting,
        ICompanySettingsRepository companySettings)
    {
        _vat201 = vat201;
        _outputSchedule = outputSchedule;
        _inputSchedule = inputSchedule;
        _validation = validation;
        _accounting = accounting;
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
    }

    public async Task<VatReconciliationCertificateDto> ExecuteAsync(
        DateTime fromUtc,
        DateTime toUtc,
        decimal adjustments = 0m,
        CancellationToken ct = default)
    {
        var vat201 = await _vat201.ExecuteAsync(fromUtc, toUtc, adjustments, ct).ConfigureAwait(false);
        var outputLines = await _outputSchedule.ExecuteAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
        var inputLines = await _inputSchedule.ExecuteAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
        var outputScheduleTotal = outputLines.Sum(x => x.VatAmount);
        var inputScheduleTotal = inputLines.Sum(x => x.VatAmount);

        // Control-account balances come from the trial balance of the current period's financial
        // year. With no current period, both balances stay zero.
        var period = await _accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);
        decimal tbOutput = 0m;
        decimal tbInput = 0m;
        if (period is not null)
        {
            var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
            var vatOutputCode = CompanyGlCodes.VatOutput(settings);
            var vatInputCode = CompanyGlCodes.VatInput(settings);
            var trial = await _accounting.GetTrialBalanceForFinancialYearAsync(period.FinancialYear, ct).ConfigureAwait(false);
            var vatOut = trial.FirstOrDefault(x => x.AccountCode == vatOutputCode);
            var vatIn = trial.FirstOrDefault(x => x.AccountCode == vatInputCode);
            // Output VAT is read as credit minus debit and input VAT as debit minus credit, so
            // each normal balance shows as positive. For example, credit 1500 and debit 200 give
            // 1300 output VAT.
            if (vatOut is not null)
                tbOutput = Math.Round(vatOut.Credit - vatOut.Debit, 2);
            if (vatIn is not null)
                tbInput = Math.Round(vatIn.Debit - vatIn.Credit, 2);
        }

        // Errors come before warnings in the message list, and each is formatted as code, colon,
        // message.
        var validation = await _validation.ExecuteAsync(ct).ConfigureAwait(false);
        var messages = validation.Errors
            .Concat(validation.Warnings)
            .Select(x => $"{x.Code}: {x.Message}")
            .ToList();

        // Each total must lie within 0.02 of its box. An output schedule total of 1000.01 against
        // a Box 4 of 1000.00 passes, while 1000.02 does not.
        var scheduleMatchesControl =
            Math.Abs(outputScheduleTotal - vat201.Box4TotalOutputTax) < 0.02m
            && Math.Abs(inputScheduleTotal - vat201.Box5InputTaxCreditable) < 0.02m;

        // The schedule totals are rounded to two places only for the certificate. The match above
        // used the unrounded sums.
        return new VatReconciliationCertificateDto(
            fromUtc,
            toUtc,
            vat201.CompanyName,
            vat201.VatRegistrationNumber,
            vat201.Box4TotalOutputTax,
            vat201.Box14TotalInputTaxForPeriod,
            vat201.Box15NetVatPayableOrRefund,
            tbOutput,
            tbInput,
            Math.Round(outputScheduleTotal, 2),
            Math.Round(inputScheduleTotal, 2),
            scheduleMatchesControl && vat201.ReconciledToControlAccounts,
            !validation.HasErrors,
            messages);
    }
}
