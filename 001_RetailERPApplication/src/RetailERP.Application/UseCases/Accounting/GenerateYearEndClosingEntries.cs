/*
 * Builds a year-end closing journal that moves the closed year's profit and loss balances (codes
 * 4000–6999) into retained earnings, then an opening journal that carries balance sheet balances
 * (codes 1000–3999) into the new year. It runs only in period 1 of the opening year, and only when
 * neither journal's reference has been posted before. PreviewAsync and ExecuteAsync share
 * RunAsync, so a preview applies the same checks and arithmetic as a real run. ExecuteAsync adds
 * both journals before its first save, and can then write an audit record and save again.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class GenerateYearEndClosingEntries
{
    /// <summary>
    /// Falls inside the 1000–3999 balance sheet range, so this account appears in the balance sheet
    /// list and is skipped and re-added on its own in the opening journal.
    /// </summary>
    private const string RetainedEarningsAccountCode = "3200";

    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Optional; when null, an executed run posts the journals but writes no audit record.
    /// </summary>
    private readonly Audit.AuditRecorder? _audit;

    public GenerateYearEndClosingEntries(
        IAccountingRepository accounting,
        IUnitOfWork uow,
        Audit.AuditRecorder? audit = null)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _audit = audit;
    }

    /// <summary>Builds and checks both journals and returns their figures, posting nothing (the window's preview).</summary>
    public Task<Result> PreviewAsync(CancellationToken cancellationToken = default) => RunAsync(false, cancellationToken);

    /// <summary>
    /// Same as the preview, but adds both journals through the repository and saves them.
    /// </summary>
    public Task<Result> ExecuteAsync(CancellationToken cancellationToken = default) => RunAsync(true, cancellationToken);

    /// <summary>
    /// The post flag decides whether journals reach the repository; every check and line
    /// calculation runs either way.
    /// </summary>
    private async Task<Result> RunAsync(bool post, CancellationToken cancellationToken)
    {
        var currentPeriod = await _accounting.GetCurrentFinancialPeriodAsync(cancellationToken);
        if (currentPeriod is null)
            throw new InvalidOperationException("No active financial period found.");

        if (!currentPeriod.IsCurrent)
            throw new InvalidOperationException("Current period is not active.");

        // The year being closed is derived from the current one, so a current period of year N,
        // period 1 closes year N-1.
        if (currentPeriod.PeriodNumber != 1)
            throw new InvalidOperationException("Year-end can only run in Period 1.");

        if (currentPeriod.IsClosed)
            throw new InvalidOperationException("Opening period is closed.");

        var openingYear = currentPeriod.FinancialYear;
        var closingYear = openingYear - 1;

        // A current year of 1 would give a closing year of 0, which is rejected here.
        if (closingYear <= 0)
            throw new InvalidOperationException("Invalid closing financial year.");

        var retained = await _accounting.GetAccountByCodeAsync(RetainedEarningsAccountCode, cancellationToken);
        if (retained is null)
            throw new InvalidOperationException("Retained earnings account missing.");

        // A year-end journal is found by its reference string, which must match the Reference
        // built for closingRequest below; any match stops both preview and execute.
        var existingClosing = await _accounting.SearchJournalEntriesAsync(
            null, null, $"YEAR-END:{closingYear}", 0, 1, cancellationToken);
        if (existingClosing.Any())
            throw new InvalidOperationException($"Year-end for {closingYear} already posted.");

        var existingOpening = await _accounting.SearchJournalEntriesAsync(
            null, null, $"OPENING:{openingYear}", 0, 1, cancellationToken);
        if (existingOpening.Any())
            throw new InvalidOperationException($"Opening balances for {openingYear} already posted.");

        // Period 12 of the closed year supplies the closing journal's date.
        var closingPeriod = await _accounting.GetFinancialPeriodAsync(closingYear, 12, cancellationToken);
        if (closingPeriod is null)
            throw new InvalidOperationException($"Financial period 12 for year {closingYear} was not found.");

        // Dates the closing journal at the last second of that period's end day, so an end date of
        // day D becomes D 23:59:59.
        var closingPostedUtc = closingPeriod.EndDate.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
        var openingPostedUtc = currentPeriod.StartDate.Date;

        var balances = await _accounting.GetTrialBalanceForFinancialYearAsync(closingYear, cancellationToken);

        // Ordering by code string keeps the line order the same across runs; codes outside both
        // ranges, or with no digits, fall into neither list.
        var pnlBalances = balances
            .Where(IsProfitAndLossAccount)
            .OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var balanceSheetBalances = balances
            .Where(IsBalanceSheetAccount)
            .OrderBy(x => x.AccountCode, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Positive when credits exceed debits across all P&L accounts; this single figure is
        // posted to retained earnings in both journals.
        var pnlNet = pnlBalances.Sum(x => x.Credit - x.Debit);

        var closingLines = new List<JournalEntryLineDto>();

        foreach (var balance in pnlBalances)
        {
            // Each account is reversed to zero: revenue with credit 500 gives net 500 and a
            // closing debit of 500; expense with debit 300 gives net -300 and a closing credit of
            // 300.
            var net = balance.Credit - balance.Debit;
            if (net == 0)
                continue;

            closingLines.Add(new JournalEntryLineDto(
                AccountId: balance.AccountId,
                Debit: net > 0 ? net : 0m,
                Credit: net < 0 ? Math.Abs(net) : 0m,
                Memo: "Year-end closing"));
        }

        // Continuing the example, pnlNet is 200, so retained earnings takes a credit of 200 and
        // the journal balances at DR 500 and CR 500.
        if (pnlNet != 0)
        {
            closingLines.Add(new JournalEntryLineDto(
                AccountId: retained.Id,
                Debit: pnlNet < 0 ? Math.Abs(pnlNet) : 0m,
                Credit: pnlNet > 0 ? pnlNet : 0m,
                Memo: "Retained earnings"));
        }

        if (closingLines.Count == 0)
            throw new InvalidOperationException("No profit and loss balances were found to close.");

        ValidateBalanced(closingLines);

        var closingJournalTotalDebit = closingLines.Sum(x => x.Debit);
        var closingJournalTotalCredit = closingLines.Sum(x => x.Credit);

        if (closingJournalTotalDebit == 0m && closingJournalTotalCredit == 0m)
            throw new InvalidOperationException("Closing journal total is zero and cannot be posted.");

        var closingRequest = new JournalEntryDto(
            Id: Guid.NewGuid(),
            JournalNumber: $"YEC-{closingYear}",
            PostedUtc: closingPostedUtc,
            Reference: $"YEAR-END:{closingYear}",
            Lines: closingLines,
            TotalDebit: closingJournalTotalDebit,
            TotalCredit: closingJournalTotalCredit);

        // In preview the unposted request is returned as-is, so the check below compares it with
        // the figures it was built from.
        var closingResult = post ? await _accounting.AddJournalEntryAsync(closingRequest, cancellationToken) : closingRequest;
        // Confirms the repository's returned journal has a number, the same line count and totals
        // equal to two decimals.
        ValidatePostedJournal("closing", closingResult, closingJournalTotalDebit, closingJournalTotalCredit, closingLines.Count);

        var openingLines = new List<JournalEntryLineDto>();

        foreach (var balance in balanceSheetBalances)
        {
            // Retained earnings is left out here and added after the loop with the year's result.
            if (balance.AccountId == retained.Id)
                continue;

            // The sign runs the other way from the closing loop, so a debit balance stays a debit
            // in the opening journal.
            var net = balance.Debit - balance.Credit;
            if (net == 0)
                continue;

            openingLines.Add(new JournalEntryLineDto(
                AccountId: balance.AccountId,
                Debit: net > 0 ? net : 0m,
                Credit: net < 0 ? Math.Abs(net) : 0m,
                Memo: "Opening balance"));
        }

        // Retained earnings carry their brought-forward balance plus the year's profit or loss.
        var retainedNet = balanceSheetBalances.Where(x => x.AccountId == retained.Id).Sum(x => x.Credit - x.Debit) + pnlNet;
        // For example, brought-forward credit 300 plus pnlNet 200 gives retainedNet 500 and an
        // opening credit of 500.
        if (retainedNet != 0)
        {
            openingLines.Add(new JournalEntryLineDto(
                AccountId: retained.Id,
                Debit: retainedNet < 0 ? Math.Abs(retainedNet) : 0m,
                Credit: retainedNet > 0 ? retainedNet : 0m,
                Memo: "Opening retained earnings"));
        }

        if (openingLines.Count == 0)
            throw new InvalidOperationException("No balance sheet accounts were found to carry forward.");

        // Opening lines balance only if the closed year's balance sheet balances plus pnlNet net
        // to zero; otherwise this throws before anything is posted.
        ValidateBalanced(openingLines);

        var openingJournalTotalDebit = openingLines.Sum(x => x.Debit);
        var openingJournalTotalCredit = openingLines.Sum(x => x.Credit);

        if (openingJournalTotalDebit == 0m && openingJournalTotalCredit == 0m)
            throw new InvalidOperationException("Opening journal total is zero and cannot be posted.");

        var openingRequest = new JournalEntryDto(
            Id: Guid.NewGuid(),
            JournalNumber: $"YEO-{openingYear}",
            PostedUtc: openingPostedUtc,
            Reference: $"OPENING:{openingYear}",
            Lines: openingLines,
            TotalDebit: openingJournalTotalDebit,
            TotalCredit: openingJournalTotalCredit);

        var openingResult = post ? await _accounting.AddJournalEntryAsync(openingRequest, cancellationToken) : openingRequest;
        ValidatePostedJournal("opening", openingResult, openingJournalTotalDebit, openingJournalTotalCredit, openingLines.Count);

        // This single save follows both AddJournalEntryAsync calls, so an exception anywhere
        // earlier means the run never reaches a save.
        if (post)
            await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The audit record is keyed by the closing journal's id, lists both journal numbers and
        // shows pnlNet with two decimals.
        if (post && _audit is not null)
        {
            await _audit.RecordAsync(
                "Closed",
                "YearEndClose",
                closingResult.Id.ToString(),
                closingResult.JournalNumber,
                $"Year-end close posted for FY {closingYear}",
                new Dictionary<string, string?>
                {
                    ["closingJournal"] = closingResult.JournalNumber,
                    ["openingJournal"] = openingResult.JournalNumber,
                    ["pnlNet"] = pnlNet.ToString("N2")
                },
                null,
                cancellationToken).ConfigureAwait(false);

            // A second save for the audit record alone; the journals were already saved by the
            // call above.
            await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // CanGenerateClosingEntries is true whenever this point is reached, because every failed
        // check throws instead of returning.
        return new Result(
            CanGenerateClosingEntries: true,
            ClosingFinancialYear: closingYear,
            OpeningFinancialYear: openingYear,
            RetainedEarningsAccountCode: RetainedEarningsAccountCode,
            ProfitAndLossNetMovement: pnlNet,
            ClosingJournalNumber: closingResult.JournalNumber,
            OpeningJournalNumber: openingResult.JournalNumber,
            ClosingLineCount: closingLines.Count,
            OpeningLineCount: openingLines.Count,
            ClosingJournalTotalDebit: closingJournalTotalDebit,
            ClosingJournalTotalCredit: closingJournalTotalCredit,
            OpeningJournalTotalDebit: openingJournalTotalDebit,
            OpeningJournalTotalCredit: openingJournalTotalCredit,
            Message: post
                ? $"Year-end posted safely for {closingYear}. Opening balances posted for {openingYear}. Closing lines: {closingLines.Count}. Opening lines: {openingLines.Count}."
                : $"Year-end preview for {closingYear}: nothing is posted until you execute it. Closing lines: {closingLines.Count}. Opening lines: {openingLines.Count}.",
            CurrentPeriod: currentPeriod);
    }

    /// <summary>
    /// Compares sums rounded to two decimals, so a DR of 100.004 and a CR of 100.001 both round to
    /// 100.00 and pass.
    /// </summary>
    private static void ValidateBalanced(IReadOnlyList<JournalEntryLineDto> lines)
    {
        var debit = lines.Sum(x => x.Debit);
        var credit = lines.Sum(x => x.Credit);

        if (Math.Round(debit, 2) != Math.Round(credit, 2))
            throw new InvalidOperationException($"Journal not balanced. DR={debit} CR={credit}");
    }

    private static void ValidatePostedJournal(
        string journalKind,
        JournalEntryDto journal,
        decimal expectedDebit,
        decimal expectedCredit,
        int expectedLineCount)
    {
        // Null, a blank number, no lines, a different line count or different rounded totals each
        // throw, with journalKind naming the journal in the message.
        if (journal is null)
            throw new InvalidOperationException($"The {journalKind} journal result was null.");

        if (string.IsNullOrWhiteSpace(journal.JournalNumber))
            throw new InvalidOperationException($"The {journalKind} journal number was not generated.");

        if (journal.Lines is null || journal.Lines.Count == 0)
            throw new InvalidOperationException($"The {journalKind} journal returned with no lines.");

        if (journal.Lines.Count != expectedLineCount)
            throw new InvalidOperationException(
                $"The {journalKind} journal line count does not match the generated lines. " +
                $"Expected {expectedLineCount}, got {journal.Lines.Count}.");

        if (Math.Round(journal.TotalDebit, 2) != Math.Round(expectedDebit, 2) ||
            Math.Round(journal.TotalCredit, 2) != Math.Round(expectedCredit, 2))
            throw new InvalidOperationException(
                $"The {journalKind} journal totals do not match the generated totals. " +
                $"Expected DR={expectedDebit} CR={expectedCredit}, got DR={journal.TotalDebit} CR={journal.TotalCredit}.");
    }

    /// <summary>
    /// Codes 4000 to 6999 inclusive are treated as profit and loss.
    /// </summary>
    private static bool IsProfitAndLossAccount(AccountBalanceDto balance)
    {
        var code = NormalizeAccountCode(balance.AccountCode);
        return code >= 4000 && code <= 6999;
    }

    /// <summary>
    /// Codes 1000 to 3999 inclusive are treated as balance sheet, which includes retained earnings
    /// at 3200.
    /// </summary>
    private static bool IsBalanceSheetAccount(AccountBalanceDto balance)
    {
        var code = NormalizeAccountCode(balance.AccountCode);
        return code >= 1000 && code <= 3999;
    }

    /// <summary>
    /// Null, blank, digit-free or unparseable codes become 0, which falls outside both ranges and
    /// is left out of both journals.
    /// </summary>
    private static int NormalizeAccountCode(string? accountCode)
    {
        if (string.IsNullOrWhiteSpace(accountCode))
            return 0;

        // Non-digit characters are dropped before parsing, so "4-100" becomes 4100; a digit string
        // too long for int fails TryParse and gives 0.
        var digits = new string(accountCode.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var code) ? code : 0;
    }

    /// <summary>
    /// Returned by both preview and execute; in preview the journal numbers are the generated YEC-
    /// and YEO- values, not ones returned by the repository.
    /// </summary>
    public sealed record Result(
        bool CanGenerateClosingEntries,
        int ClosingFinancialYear,
        int OpeningFinancialYear,
        string RetainedEarningsAccountCode,
        decimal ProfitAndLossNetMovement,
        string ClosingJournalNumber,
        string OpeningJournalNumber,
        int ClosingLineCount,
        int OpeningLineCount,
        decimal ClosingJournalTotalDebit,
        decimal ClosingJournalTotalCredit,
        decimal OpeningJournalTotalDebit,
        decimal OpeningJournalTotalCredit,
        string Message,
        FinancialPeriodDto CurrentPeriod);
}
