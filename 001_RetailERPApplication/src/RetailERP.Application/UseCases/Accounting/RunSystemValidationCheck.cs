/*
 * Runs a readiness check over the accounting data and gathers its findings as errors and warnings
 * in a Result, which reports ready only when no error was recorded. ExecuteAsync first loads the
 * current financial period and returns at once with a single error if there is none. Otherwise it
 * checks the period's own fields, the control accounts named by company settings, journal balance
 * within the period and the trial balance. For VAT-registered companies it also checks the VAT
 * accounts and the VAT summary. It then checks payment allocations and compares the AR and AP
 * control balances with outstanding invoice totals. Several checks catch their own exceptions and
 * record them, while the control-account and journal-balance checks let exceptions escape
 * ExecuteAsync.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Setup;
using System.Reflection;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Holds no per-run state: each ExecuteAsync call builds its own error and warning lists and passes
/// them down to the check methods, which only append to them.
/// </summary>
public sealed class RunSystemValidationCheck
{
    /// <summary>
    /// Page size for journal searches. A page shorter than this is treated as the last one, so both
    /// paging loops stop without asking for an extra empty page.
    /// </summary>
    private const int JournalPageSize = 1000;
    private readonly IAccountingRepository _accountingRepository;
    private readonly ICompanySettingsRepository _companySettingsRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly ISupplierRepository _supplierRepository;
    /// <summary>
    /// Other use cases reused for whole-ledger figures; both are called with their two date
    /// arguments null.
    /// </summary>
    private readonly GetTrialBalance _trialBalance;
    private readonly GetVatSummary _vatSummary;

    public RunSystemValidationCheck(
        IAccountingRepository accountingRepository,
        ICompanySettingsRepository companySettingsRepository,
        ICustomerRepository customerRepository,
        ISupplierRepository supplierRepository,
        GetTrialBalance trialBalance,
        GetVatSummary vatSummary)
    {
        // Every dependency is required, so a missing one fails at construction rather than partway
        // through a validation run.
        _accountingRepository = accountingRepository ?? throw new ArgumentNullException(nameof(accountingRepository));
        _companySettingsRepository = companySettingsRepository ?? throw new ArgumentNullException(nameof(companySettingsRepository));
        _customerRepository = customerRepository ?? throw new ArgumentNullException(nameof(customerRepository));
        _supplierRepository = supplierRepository ?? throw new ArgumentNullException(nameof(supplierRepository));
        _trialBalance = trialBalance ?? throw new ArgumentNullException(nameof(trialBalance));
        _vatSummary = vatSummary ?? throw new ArgumentNullException(nameof(vatSummary));
    }

    public async Task<Result> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // Only errors decide IsReady; warnings are returned for display and never block readiness.
        List<ValidationItem> errors = new();
        List<ValidationItem> warnings = new();

        FinancialPeriodDto? currentPeriod = await _accountingRepository.GetCurrentFinancialPeriodAsync(cancellationToken);

        // Later checks need the period's start and end dates, so without a period the run stops
        // here with this one error and an empty warning list.
        if (currentPeriod is null)
        {
            errors.Add(new ValidationItem(
                "NO_CURRENT_PERIOD",
                "No current financial period is configured in the system."));

            return new Result(false, errors, warnings);
        }

        // These synchronous checks only inspect fields of the loaded period and never end the run,
        // so a period with several problems reports all of them together.
        ValidateCurrentPeriodIdentity(currentPeriod, errors, warnings);
        ValidateCurrentPeriodFlags(currentPeriod, errors, warnings);
        ValidateCurrentPeriodDates(currentPeriod, errors, warnings);

        // The settings are passed on even when null, which leaves the choice of account codes in
        // that case to CompanyGlCodes.
        CompanySettingsDto? companySettings = await _companySettingsRepository
            .GetAsync(cancellationToken)
            .ConfigureAwait(false);

        // This check and the journal-balance check have no try/catch, so a repository exception
        // here ends ExecuteAsync with that exception instead of producing a recorded item.
        await ValidateRequiredNonVatControlAccountsAsync(
            companySettings,
            errors,
            cancellationToken);

        await ValidateBalancedJournalEntriesAsync(
            currentPeriod,
            errors,
            warnings,
            cancellationToken);

        await ValidateTrialBalanceAsync(
            errors,
            cancellationToken);

        // VAT validation is conditional: non-VAT companies may still
        // post transactions without VAT accounts or VAT returns.
        bool isVatRegistered = await ResolveIsVatRegisteredAsync(
            warnings,
            cancellationToken);

        if (isVatRegistered)
        {
            await ValidateRequiredVatControlAccountsAsync(
                companySettings,
                errors,
                cancellationToken);

            await ValidateVatAsync(
                errors,
                warnings,
                cancellationToken);
        }
        else
        {
            // The skip is only a warning, so a non-VAT company can still be ready; the caller can
            // still see that VAT was not examined.
            warnings.Add(new ValidationItem(
                "VAT_VALIDATION_SKIPPED",
                "Company is not VAT registered, so VAT control account validation and VAT summary validation were skipped."));
        }

        // Both allocation checks read supplier payment allocations, so a negative supplier
        // allocation produces an INVALID_SUPPLIER_ALLOCATION error from each of them.
        await ValidateAllocationIntegrityAsync(
            errors,
            warnings,
            cancellationToken);

        await ValidateSupplierAllocationIntegrityAsync(
            errors,
            warnings,
            cancellationToken);

        // The AR and AP comparisons run last and record balance mismatches only as warnings.
        await ValidateAccountsReceivableIntegrityAsync(
            currentPeriod,
            companySettings,
            errors,
            warnings,
            cancellationToken);

        await ValidateAccountsPayableIntegrityAsync(
            currentPeriod,
            companySettings,
            errors,
            warnings,
            cancellationToken);

        // For example, a run with no errors and three warnings returns IsReady true with all three
        // warnings attached.
        return new Result(errors.Count == 0, errors, warnings);
    }

    /// <summary>
    /// Reads the settings again inside its own try block, so a failure here becomes a warning and
    /// leaves VAT unchecked instead of failing the run.
    /// </summary>
    private async Task<bool> ResolveIsVatRegisteredAsync(
        ICollection<ValidationItem> warnings,
        CancellationToken ct)
    {
        try
        {
            var company = await _companySettingsRepository
                .GetAsync(ct)
                .ConfigureAwait(false);

            // Null settings and a flag that is not true both count as not registered, so a missing
            // answer also skips the VAT checks.
            return company?.IsVatRegistered == true;
        }
        catch (Exception ex)
        {
            warnings.Add(new ValidationItem(
                "VAT_REGISTRATION_STATUS_CHECK_FAILED",
                "Could not check company VAT registration status. VAT validation was skipped. " + ex.Message));

            return false;
        }
    }

    private static async Task<object?> UnwrapTaskAsync(object value)
    {
        if (value is not Task task)
        {
            return value;
        }

        await task.ConfigureAwait(false);

        Type taskType = task.GetType();
        if (!taskType.IsGenericType)
        {
            return null;
        }

        PropertyInfo? resultProperty = taskType.GetProperty(
            nameof(Task<object>.Result),
            BindingFlags.Public | BindingFlags.Instance);

        if (resultProperty is null)
        {
            return null;
        }

        return resultProperty.GetValue(task);
    }

    private static bool? ReadVatRegisteredFlag(object company)
    {
        string[] propertyNames =
        [
            "IsVatRegistered",
            "VatRegistered",
            "IsVATRegistered",
            "IsRegisteredForVat",
            "IsRegisteredForVAT"
        ];

        Type type = company.GetType();

        foreach (string name in propertyNames)
        {
            PropertyInfo? property = type.GetProperty(
                name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (property is null)
            {
                continue;
            }

            object? value = property.GetValue(company);

            if (value is bool boolValue)
            {
                return boolValue;
            }

            if (value is string stringValue &&
                bool.TryParse(stringValue, out bool parsed))
            {
                return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares the AR control account balance, as net debit up to the end of today in UTC, with
    /// the sum of all customer outstanding invoice amounts.
    /// </summary>
    private async Task ValidateAccountsReceivableIntegrityAsync(
    FinancialPeriodDto currentPeriod,
    CompanySettingsDto? companySettings,
    ICollection<ValidationItem> errors,
    ICollection<ValidationItem> warnings,
    CancellationToken ct)
    {
        try
        {
            string arCode = CompanyGlCodes.AccountsReceivable(companySettings);
            AccountDto? arAccount =
                await _accountingRepository.GetAccountByCodeAsync(arCode, ct);

            // A missing AR account has already produced MISSING_CONTROL_ACCOUNT earlier in the
            // run, so this adds a second error for the same account.
            if (arAccount is null)
            {
                errors.Add(new ValidationItem(
                    "AR_ACCOUNT_MISSING",
                    $"Accounts Receivable ({arCode}) not found in Chart of Accounts."));
                return;
            }

            var customerInvoices =
                await _customerRepository.GetAllCustomerOutstandingInvoicesAsync(ct);

            // An empty invoice list sums to zero, so a non-zero AR balance with no outstanding
            // invoices still raises a mismatch warning.
            decimal totalCustomerOutstanding =
                customerInvoices.Sum(x => x.OutstandingAmount);

            totalCustomerOutstanding = Round2(totalCustomerOutstanding);

            decimal arBalance =
                await GetCumulativeAccountNetDebitAsync(arAccount.Id, DateTime.UtcNow, ct);

            // Both sides are rounded to two places before the exact comparison, so sub-cent noise
            // does not warn; 100.005 becomes 100.01.
            arBalance = Round2(arBalance);

            if (arBalance != totalCustomerOutstanding)
            {
                warnings.Add(new ValidationItem(
                    "AR_MISMATCH",
                    $"AR mismatch. Control={arBalance:0.00}, Outstanding={totalCustomerOutstanding:0.00}. " +
                    "This may occur during catch-up data entry. Review debtor allocations."));
            }
        }
        catch (Exception ex)
        {
            warnings.Add(new ValidationItem(
                "AR_VALIDATION_FAILED",
                ex.Message));
        }
    }

    /// <summary>
    /// Mirrors the AR check for suppliers, with the sign flipped because payables normally carry a
    /// credit balance.
    /// </summary>
    private async Task ValidateAccountsPayableIntegrityAsync(
        FinancialPeriodDto currentPeriod,
        CompanySettingsDto? companySettings,
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings,
        CancellationToken ct)
    {
        try
        {
            string apCode = CompanyGlCodes.AccountsPayable(companySettings);
            AccountDto? apAccount =
                await _accountingRepository.GetAccountByCodeAsync(apCode, ct);

            if (apAccount is null)
            {
                errors.Add(new ValidationItem(
                    "AP_ACCOUNT_MISSING",
                    $"Accounts Payable ({apCode}) not found in Chart of Accounts."));
                return;
            }

            var supplierInvoices =
                await _supplierRepository.GetAllSupplierOutstandingInvoicesAsync(ct);

            decimal totalSupplierOutstanding =
                supplierInvoices.Sum(x => x.OutstandingAmount);

            totalSupplierOutstanding = Round2(totalSupplierOutstanding);

            // AP carries a credit balance (creditors), so cumulative net debit is
            // negative while invoices are outstanding. Compare magnitude to supplier outstanding.
            decimal apNetDebit =
                await GetCumulativeAccountNetDebitAsync(apAccount.Id, DateTime.UtcNow, ct);

            // For example, credits of 1500.00 and debits of 400.00 give a net debit of -1100.00,
            // and negating that gives 1100.00, which is then compared with the supplier
            // outstanding total.
            decimal apMagnitude = Round2(decimal.Zero - apNetDebit);

            if (apMagnitude != totalSupplierOutstanding)
            {
                warnings.Add(new ValidationItem(
                    "AP_MISMATCH",
                    $"AP mismatch. Control={apMagnitude:0.00}, Outstanding={totalSupplierOutstanding:0.00}. " +
                    "Check for GRV/SRV documents without a posted AP journal, or supplier payments without allocations."));
            }
        }
        catch (Exception ex)
        {
            warnings.Add(new ValidationItem(
                "AP_VALIDATION_FAILED",
                ex.Message));
        }
    }

    /// <summary>
    /// Sums debit minus credit across the account's journal lines, excluding opening-balance
    /// entries, through <paramref name="asOfDate"/> (inclusive).
    /// </summary>
    private async Task<decimal> GetCumulativeAccountNetDebitAsync(
        Guid accountId,
        DateTime asOfDate,
        CancellationToken ct)
    {
        // Moves the bound to the last tick of asOfDate's calendar day, so a time of 14:30 still
        // takes in every entry dated later that same day.
        DateTime toUtc = asOfDate.Date.AddDays(1).AddTicks(-1);
        int skip = 0;
        decimal debit = 0;
        decimal credit = 0;

        while (true)
        {
            // Only an upper date bound is given, so the search reaches back through all earlier
            // journals, page by page.
            var entries = await _accountingRepository.SearchJournalEntriesAsync(
                fromUtc: null,
                toUtc: toUtc,
                reference: null,
                skip: skip,
                take: JournalPageSize,
                cancellationToken: ct);

            if (entries.Count == 0)
            {
                break;
            }

            foreach (JournalEntryDto entry in entries)
            {
                // Entries whose Lines collection is null add nothing; for other entries, only
                // lines posted to the requested account are summed.
                if (entry.Lines is null || AccountingCarryForwardJournal.IsOpeningBalanceReference(entry.Reference))
                {
                    continue;
                }

                foreach (JournalEntryLineDto line in entry.Lines)
                {
                    if (line.AccountId != accountId)
                    {
                        continue;
                    }

                    debit += line.Debit;
                    credit += line.Credit;
                }
            }

            // skip advances by the number of entries actually returned, and a short page ends the
            // walk.
            if (entries.Count < JournalPageSize)
            {
                break;
            }

            skip += entries.Count;
        }

        // The raw debit and credit totals are kept unrounded until this final subtraction, so
        // rounding happens once and is not applied per line.
        return Round2(debit - credit);
    }

    /// <summary>
    /// Flags negative paid or discount amounts on customer receipt and supplier payment allocations
    /// read as of the current UTC time.
    /// </summary>
    private async Task ValidateAllocationIntegrityAsync(
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings,
        CancellationToken ct)
    {
        try
        {
            DateTime now = DateTime.UtcNow;

            var customerAllocations =
                await _accountingRepository
                    .GetCustomerReceiptAllocationsAsync(now, ct);

            var supplierAllocations =
                await _accountingRepository
                    .GetSupplierPaymentAllocationsAsync(now, ct);

            foreach (var allocation in customerAllocations)
            {
                // Zero amounts pass; an allocation with both amounts negative still yields just
                // one error.
                if (allocation.PaidAmount < 0 ||
                    allocation.DiscountAmount < 0)
                {
                    errors.Add(new ValidationItem(
                        "INVALID_CUSTOMER_ALLOCATION",
                        $"Negative allocation detected on invoice {allocation.InvoiceNumber}."));
                }
            }

            foreach (var allocation in supplierAllocations)
            {
                if (allocation.PaidAmount < 0 ||
                    allocation.DiscountAmount < 0)
                {
                    errors.Add(new ValidationItem(
                        "INVALID_SUPPLIER_ALLOCATION",
                        $"Negative allocation detected on invoice {allocation.InvoiceNumber}."));
                }
            }
        }
        catch (Exception ex)
        {
            // Unlike the AR and AP checks, a failure here is an error, so an allocation lookup
            // that throws makes the system not ready.
            errors.Add(new ValidationItem(
                "ALLOCATION_VALIDATION_FAILED",
                ex.Message));
        }
    }

    /// <summary>
    /// Repeats the negative-amount test on supplier allocations and also warns when an allocation
    /// has a blank invoice number.
    /// </summary>
    private async Task ValidateSupplierAllocationIntegrityAsync(
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings,
        CancellationToken ct)
    {
        try
        {
            DateTime now = DateTime.UtcNow;

            var supplierAllocations =
                await _accountingRepository
                    .GetSupplierPaymentAllocationsAsync(now, ct);

            foreach (var allocation in supplierAllocations)
            {
                if (allocation.PaidAmount < 0 ||
                    allocation.DiscountAmount < 0)
                {
                    errors.Add(new ValidationItem(
                        "INVALID_SUPPLIER_ALLOCATION",
                        $"Negative supplier allocation detected on invoice {allocation.InvoiceNumber}."));
                }

                // An allocation that is negative and also has a blank number produces both an
                // error and this warning.
                if (string.IsNullOrWhiteSpace(allocation.InvoiceNumber))
                {
                    warnings.Add(new ValidationItem(
                        "SUPPLIER_ALLOCATION_MISSING_REF",
                        "Supplier allocation with missing invoice number detected."));
                }
            }
        }
        catch (Exception ex)
        {
            errors.Add(new ValidationItem(
                "SUPPLIER_ALLOCATION_VALIDATION_FAILED",
                ex.Message));
        }
    }

    /// <summary>
    /// Recomputes net VAT from the summary's output and input figures and requires it to equal the
    /// summary's own net payable.
    /// </summary>
    private async Task ValidateVatAsync(
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings,
        CancellationToken cancellationToken)
    {
        try
        {
            GetVatSummary.Result vatSummary =
                await _vatSummary.ExecuteAsync(
                    null, null, ct: cancellationToken);

            // For example, output 1250.00 minus input 400.00 gives 850.00; any difference from
            // VatNetPayable, even a cent, is an error.
            decimal calculatedNetVat =
                (vatSummary.VatOutputNet - vatSummary.VatInputNet);

            calculatedNetVat = Round2(calculatedNetVat);

            // VatNetPayable is compared as returned, without rounding, while only the recomputed
            // side is rounded to two places.
            if (calculatedNetVat != vatSummary.VatNetPayable)
            {
                errors.Add(new ValidationItem(
                    "VAT_CALCULATION_INCONSISTENT",
                    $"VAT mismatch. Output {vatSummary.VatOutputNet:0.00}, Input {vatSummary.VatInputNet:0.00}, Net {vatSummary.VatNetPayable:0.00}"));
            }
        }
        catch (Exception ex)
        {
            errors.Add(new ValidationItem(
                "VAT_VALIDATION_FAILED",
                ex.Message));
        }
    }

    private async Task ValidateTrialBalanceAsync(
        ICollection<ValidationItem> errors,
        CancellationToken cancellationToken)
    {
        try
        {
            GetTrialBalance.Result trialBalance =
                await _trialBalance
                    .ExecuteAsync(null, null, cancellationToken)
                    .ConfigureAwait(false);

            // Imbalance is compared exactly with zero, so this check applies no rounding tolerance
            // of its own.
            if (trialBalance.Imbalance != 0)
            {
                errors.Add(new ValidationItem(
                    "TRIAL_BALANCE_IMBALANCED",
                    $"Trial Balance is NOT balanced. Total Debit: {trialBalance.TotalDebit:N2}, " +
                    $"Total Credit: {trialBalance.TotalCredit:N2}, Difference: {trialBalance.Imbalance:N2}"));
            }
        }
        catch (Exception ex)
        {
            errors.Add(new ValidationItem(
                "TRIAL_BALANCE_FAILED",
                ex.Message));
        }
    }

    /// <summary>
    /// Runs for every company, whatever its VAT status, because AR and AP are needed by the
    /// integrity checks further on.
    /// </summary>
    private async Task ValidateRequiredNonVatControlAccountsAsync(
        CompanySettingsDto? companySettings,
        ICollection<ValidationItem> errors,
        CancellationToken cancellationToken)
    {
        await RequireAccountAsync(
            CompanyGlCodes.AccountsReceivable(companySettings),
            "Accounts Receivable",
            errors,
            cancellationToken);

        await RequireAccountAsync(
            CompanyGlCodes.AccountsPayable(companySettings),
            "Accounts Payable",
            errors,
            cancellationToken);
    }

    private async Task ValidateRequiredVatControlAccountsAsync(
        CompanySettingsDto? companySettings,
        ICollection<ValidationItem> errors,
        CancellationToken cancellationToken)
    {
        await RequireAccountAsync(
            CompanyGlCodes.VatOutput(companySettings),
            "VAT Output",
            errors,
            cancellationToken);

        await RequireAccountAsync(
            CompanyGlCodes.VatInput(companySettings),
            "VAT Input",
            errors,
            cancellationToken);
    }

    /// <summary>
    /// Adds one MISSING_CONTROL_ACCOUNT error for each code with no matching account. Repository
    /// exceptions are not caught here and pass up to the caller.
    /// </summary>
    private async Task RequireAccountAsync(
        string code,
        string name,
        ICollection<ValidationItem> errors,
        CancellationToken ct)
    {
        AccountDto? account =
            await _accountingRepository.GetAccountByCodeAsync(code, ct);

        if (account is null)
        {
            errors.Add(new ValidationItem(
                "MISSING_CONTROL_ACCOUNT",
                $"Missing {name} account ({code})."));
        }
    }

    /// <summary>
    /// Pages through every journal entry dated between the period's start and end and checks that
    /// each one balances and has lines.
    /// </summary>
    private async Task ValidateBalancedJournalEntriesAsync(
        FinancialPeriodDto currentPeriod,
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings,
        CancellationToken ct)
    {
        DateTime fromDate = currentPeriod.StartDate;
        DateTime toDate = currentPeriod.EndDate;
        int skip = 0;

        while (true)
        {
            var entries = await _accountingRepository.SearchJournalEntriesAsync(
                fromUtc: fromDate,
                toUtc: toDate,
                reference: null,
                skip: skip,
                take: JournalPageSize,
                cancellationToken: ct);

            if (entries.Count == 0)
            {
                break;
            }

            // Math.Round without a mode rounds halves to even, unlike Round2, so 10.005 becomes
            // 10.00 here but 10.01 in Round2.
            foreach (JournalEntryDto entry in entries)
            {
                // Debit == Credit validation with rounding
                if (Math.Round(entry.TotalDebit, 2) !=
                    Math.Round(entry.TotalCredit, 2))
                {
                    errors.Add(new ValidationItem(
                        "UNBALANCED_JOURNAL",
                        $"Journal {entry.JournalNumber} not balanced."));
                }

                // A journal with no lines and zero totals passes the balance test above, so this
                // second test is what reports it.
                if (entry.Lines is null || entry.Lines.Count == 0)
                {
                    errors.Add(new ValidationItem(
                        "EMPTY_JOURNAL",
                        $"Journal {entry.JournalNumber} has no lines."));
                }
            }

            if (entries.Count < JournalPageSize)
            {
                break;
            }

            skip += entries.Count;
        }
    }

    private static void ValidateCurrentPeriodIdentity(
        FinancialPeriodDto period,
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings)
    {
        // Zero counts as invalid as well as negative values, for both the year and the period
        // number.
        if (period.FinancialYear <= 0)
        {
            errors.Add(new ValidationItem(
                "INVALID_YEAR",
                "Invalid Financial Year"));
        }

        if (period.PeriodNumber <= 0)
        {
            errors.Add(new ValidationItem(
                "INVALID_PERIOD",
                "Invalid Period Number"));
        }
    }

    private static void ValidateCurrentPeriodFlags(
        FinancialPeriodDto period,
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings)
    {
        // The repository returned this period as the current one, yet its flags are still checked
        // independently and can disagree.
        if (!period.IsCurrent)
        {
            errors.Add(new ValidationItem(
                "NOT_CURRENT",
                "Period not marked current"));
        }

        if (period.IsClosed)
        {
            errors.Add(new ValidationItem(
                "PERIOD_CLOSED",
                "Current period is closed"));
        }
    }

    private static void ValidateCurrentPeriodDates(
        FinancialPeriodDto period,
        ICollection<ValidationItem> errors,
        ICollection<ValidationItem> warnings)
    {
        // Equal start and end dates pass, so a one-day period is accepted.
        if (period.StartDate > period.EndDate)
        {
            errors.Add(new ValidationItem(
                "INVALID_DATES",
                "Start date after end date"));
        }
    }

    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35; the AR, AP,
    /// net-debit and VAT checks all use this rounding.
    /// </summary>
    private static decimal Round2(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Code is a fixed upper-case key per check; Message is display text and sometimes holds a
    /// caught exception's message.
    /// </summary>
    public sealed record ValidationItem(
        string Code,
        string Message);

    /// <summary>
    /// ExecuteAsync sets IsReady to whether Errors is empty, so for results built there IsReady
    /// always equals not HasErrors.
    /// </summary>
    public sealed record Result(
        bool IsReady,
        IReadOnlyList<ValidationItem> Errors,
        IReadOnlyList<ValidationItem> Warnings)
    {
        public bool HasErrors => Errors.Count > 0;
        public bool HasWarnings => Warnings.Count > 0;
    }
}
