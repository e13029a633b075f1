/*
 * Checks the health of the ledger for the financial year of the current period. Each problem is
 * collected as either an error, which makes the result invalid, or a warning, which does not.
 * Without a current period the check stops at once with that single error. Otherwise it checks
 * that the trial balance balances, that at least one journal exists, and that the VAT output and
 * input accounts named by the company settings exist.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Application.UseCases.SystemChecks;

public sealed class RunSystemIntegrityCheck
{
    private readonly IUnitOfWork _uow;
    private readonly ICompanySettingsRepository _companySettings;

    public RunSystemIntegrityCheck(IUnitOfWork uow, ICompanySettingsRepository companySettings)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
    }

    public sealed record Result(
        bool IsValid,
        IReadOnlyList<string> Errors,
        IReadOnlyList<string> Warnings
    );

    public async Task<Result> ExecuteAsync(CancellationToken ct = default)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        var period = await _uow.Accounting.GetCurrentFinancialPeriodAsync(ct).ConfigureAwait(false);
        if (period is null)
        {
            errors.Add("No current financial period is set.");
            return new Result(false, errors, warnings);
        }

        var tb = await _uow.Accounting.GetTrialBalanceForFinancialYearAsync(period.FinancialYear, ct).ConfigureAwait(false);

        // An empty trial balance is only a warning, and the balance check is skipped for it.
        if (tb is null || tb.Count == 0)
            warnings.Add("Trial balance is empty.");
        else
        {
            var totalDebit = tb.Sum(x => x.Debit);
            var totalCredit = tb.Sum(x => x.Credit);

            // Differences up to 0.01 are tolerated: Debit 100.00 against Credit 99.995 differs by
            // 0.005 and passes, while 100.02 against 100.00 is an error.
            if (Math.Abs(totalDebit - totalCredit) > 0.01m)
                errors.Add($"Trial balance imbalance detected. Debit={totalDebit:0.00} Credit={totalCredit:0.00}");
        }

        // If no journals, warn.
        var anyJournal = await _uow.Accounting.SearchJournalEntriesAsync(
            null, null, null, 0, 1, ct).ConfigureAwait(false);
        if (anyJournal is null || anyJournal.Count == 0)
            warnings.Add("No journal entries found in the system.");

        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var vatOutputCode = CompanyGlCodes.VatOutput(settings);
        var vatInputCode = CompanyGlCodes.VatInput(settings);
        var vatOutput = await _uow.Accounting.GetAccountByCodeAsync(vatOutputCode, ct).ConfigureAwait(false);
        var vatInput = await _uow.Accounting.GetAccountByCodeAsync(vatInputCode, ct).ConfigureAwait(false);
        if (vatOutput is null)
            errors.Add($"VAT Output account ({vatOutputCode}) is missing.");
        if (vatInput is null)
            errors.Add($"VAT Input account ({vatInputCode}) is missing.");

        // IsValid depends only on the errors; warnings never make the result invalid.
        return new Result(errors.Count == 0, errors, warnings);
    }
}
