/*
 * Builds a VAT summary for a date range that is clamped to the current financial period.
 * ExecuteAsync finds the period and the VAT Output and Input accounts named by company settings.
 * It streams journal entries page by page through LoadAllJournalEntriesAsync and nets the lines
 * posted to those two accounts. It then checks the nets against repository journal totals for the
 * same dates and adds sales totals per VAT category before returning everything in Result. Missing
 * data and mismatched totals throw InvalidOperationException rather than returning a partial
 * result.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;

namespace RetailERP.Application.UseCases.Accounting
{
    public sealed class GetVatSummary
    {
        /// <summary>
        /// Number of journal entries asked for per search; a page shorter than this is treated as
        /// the last one.
        /// </summary>
        private const int JournalPageSize = 1000;

        private readonly IAccountingRepository _accounting;
        private readonly ICompanySettingsRepository _companySettings;

        public GetVatSummary(
            IAccountingRepository accounting,
            ICompanySettingsRepository companySettings)
        {
            _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
            _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        }

        /// <summary>
        /// FromDate and ToDate in the result hold the clamped whole-day bounds, while every query
        /// runs up to the last tick of the To day.
        /// </summary>
        public async Task<Result> ExecuteAsync(
            DateTime? fromUtc,
            DateTime? toUtc,
            CancellationToken ct = default)
        {
            // Get current financial period
            var currentPeriod = await _accounting
                .GetCurrentFinancialPeriodAsync(ct)
                .ConfigureAwait(false);

            // Without an active period there is no range to clamp to, so generation stops here.
            if (currentPeriod is null)
                throw new InvalidOperationException(
                    "No active financial period found. VAT Summary cannot be generated.");

            // Taking .Date drops any time part, so the clamping below compares whole days.
            var periodStart = currentPeriod.StartDate.Date;
            var periodEnd = currentPeriod.EndDate.Date;

            // Enforce date range within period
            if (!fromUtc.HasValue && !toUtc.HasValue)
            {
                fromUtc = periodStart;
                toUtc = periodEnd;
            }
            else
            {
                // A missing bound falls back to the period's own bound, and a given bound is
                // truncated to its day and clamped into the period. For a period ending 28 Feb, a
                // from date of 10 Apr after that end keeps start later than the clamped end, so
                // the range is rejected.
                var start = fromUtc?.Date ?? periodStart;
                var end = toUtc?.Date ?? periodEnd;

                if (start < periodStart) start = periodStart;
                if (end > periodEnd) end = periodEnd;
                if (start > end)
                    throw new InvalidOperationException(
                        $"Selected date range falls outside the current financial period " +
                        $"({periodStart:dd MMM yyyy} to {periodEnd:dd MMM yyyy}).");

                fromUtc = start;
                toUtc = end;
            }

            var settings = await _companySettings
                .GetAsync(ct)
                .ConfigureAwait(false);

            // Both account codes come from company settings, and both accounts must exist in the
            // chart, or the summary fails before any journal is read.
            var vatOutputCode = CompanyGlCodes.VatOutput(
                settings);
            var vatInputCode = CompanyGlCodes.VatInput(
                settings);

            var vatOutput = await FindAccountByCodeOrThrowAsync(
                    vatOutputCode,
                    $"VAT Output account ({vatOutputCode}) not found in Chart of Accounts.",
                    ct)
                .ConfigureAwait(false);

            var vatInput = await FindAccountByCodeOrThrowAsync(
                    vatInputCode,
                    $"VAT Input account ({vatInputCode}) not found in Chart of Accounts.",
                    ct)
                .ConfigureAwait(false);

            decimal vatOutputNet = 0m;
            decimal vatInputNet = 0m;
            // The To date is a whole day.
            var toEndOfDay = toUtc.Value.Date.AddDays(1).AddTicks(-1);

            // Streaming pagination
            await foreach (var je in LoadAllJournalEntriesAsync(fromUtc, toEndOfDay, ct))
            {
                // An entry with no lines contributes nothing to either net.
                if (je.Lines is null || je.Lines.Count == 0)
                    continue;

                foreach (var line in je.Lines)
                {
                    // Output is netted as credit minus debit and Input as debit minus credit, so
                    // normal balances come out positive. For example, a credit of 150 and a debit
                    // of 20 on Output give 130. Lines on any other account are ignored.
                    if (line.AccountId == vatOutput.Id)
                        vatOutputNet += (line.Credit - line.Debit);
                    else if (line.AccountId == vatInput.Id)
                        vatInputNet += (line.Debit - line.Credit);
                }
            }

            // The nets are rounded here because the control checks below compare them with
            // two-decimal control balances.
            vatOutputNet = Round2(vatOutputNet);
            vatInputNet = Round2(vatInputNet);
            var vatNetPayable = Round2(vatOutputNet - vatInputNet);
            // Control: the VAT accounts' totals over the same dates as the summary.
            var controlTotals = await _accounting.GetAccountJournalTotalsByDateRangeAsync(fromUtc, toEndOfDay, ct).ConfigureAwait(false);

            // The check runs only when the control totals contain the account, and an absent key
            // skips it. Any difference, even one cent, throws.
            if (controlTotals.TryGetValue(vatOutput.Id, out var vatOutputControl))
            {
                var controlBalance = Math.Round(vatOutputControl.TotalCredit - vatOutputControl.TotalDebit, 2); if (controlBalance != vatOutputNet) throw new InvalidOperationException($"VAT Output mismatch.\n" + $"Journal={vatOutputNet:0.00} vs Control={controlBalance:0.00}");
            }

            if (controlTotals.TryGetValue(vatInput.Id, out var vatInputControl))
            {
                var controlBalance = Math.Round(vatInputControl.TotalDebit - vatInputControl.TotalCredit, 2); if (controlBalance != vatInputNet)
                    throw new InvalidOperationException($"VAT Input mismatch.\n" + $"Journal={vatInputNet:0.00} vs Control={controlBalance:0.00}");
            }

            // Get VAT sales totals by SARS category
            var vatCategories = await _accounting
                .GetVatSalesByCategoryAsync(fromUtc.Value, toEndOfDay, ct)
                .ConfigureAwait(false);

            // Category names are matched exactly and the first match wins; a missing category
            // yields zero in the totals below.
            var standardRated = vatCategories.FirstOrDefault(
                x => x.SarsVatCategory == "StandardRated");
            var zeroRated = vatCategories.FirstOrDefault(
                x => x.SarsVatCategory == "ZeroRated");
            var exempt = vatCategories.FirstOrDefault(
                x => x.SarsVatCategory == "Exempt");

            var standardRatedSalesIncl = Round2(standardRated?.TotalIncl ?? 0m);
            var outputTaxStandard = Round2(standardRated?.TotalVat ?? 0m);
            var zeroRatedSales = Round2(zeroRated?.TotalIncl ?? 0m);
            var exemptSales = Round2(exempt?.TotalIncl ?? 0m);
            var totalOutputTax = Round2(outputTaxStandard);

            // Both input figures are the journal-derived Input net.
            var inputTaxCreditable = vatInputNet;
            var totalInputTax = vatInputNet;

            return new Result(
                VatOutputNet: vatOutputNet,
                VatInputNet: vatInputNet,
                VatNetPayable: vatNetPayable,
                StandardRatedSalesIncl: standardRatedSalesIncl,
                OutputTaxStandard: outputTaxStandard,
                ZeroRatedSales: zeroRatedSales,
                ExemptSales: exemptSales,
                TotalOutputTax: totalOutputTax,
                InputTaxCreditable: inputTaxCreditable,
                TotalInputTax: totalInputTax,
                FromDate: fromUtc.Value,
                ToDate: toUtc.Value
            );
        }

        private async Task<Dtos.Accounting.AccountDto> FindAccountByCodeOrThrowAsync(
            string accountCode,
            string errorMessage,
            CancellationToken ct)
        {
            var account = await _accounting
                .GetAccountByCodeAsync(accountCode, ct)
                .ConfigureAwait(false);

            if (account is null)
                throw new InvalidOperationException(errorMessage);

            return account;
        }

        /// <summary>
        /// Requests pages with skip and take until a page comes back null, empty or short. With
        /// 2,350 entries the calls return 1000, 1000 and 350, and paging stops there. With exactly
        /// 2,000 entries a third call returns nothing and ends the loop.
        /// </summary>
        private async IAsyncEnumerable<Dtos.Accounting.JournalEntryDto> LoadAllJournalEntriesAsync(
            DateTime? fromUtc,
            DateTime? toUtc,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            int skip = 0;

            while (true)
            {
                var page = await _accounting.SearchJournalEntriesAsync(
                        fromUtc: fromUtc,
                        toUtc: toUtc,
                        reference: null,
                        skip: skip,
                        take: JournalPageSize,
                        cancellationToken: ct)
                    .ConfigureAwait(false);

                if (page is null || page.Count == 0)
                    yield break;

                foreach (var dto in page)
                {
                    // Cancellation is checked before each yielded entry, not only when a page is
                    // requested.
                    ct.ThrowIfCancellationRequested();
                    yield return dto;
                }

                if (page.Count < JournalPageSize)
                    yield break;

                // Skip advances by the number of entries actually returned.
                skip += page.Count;
            }
        }

        /// <summary>
        /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
        /// </summary>
        private static decimal Round2(decimal value)
            => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Immutable result of ExecuteAsync, with its money amounts rounded to two decimals.
        /// </summary>
        public sealed record Result(
            decimal VatOutputNet,
            decimal VatInputNet,
            decimal VatNetPayable,
            decimal StandardRatedSalesIncl,
            decimal OutputTaxStandard,
            decimal ZeroRatedSales,
            decimal ExemptSales,
            decimal TotalOutputTax,
            decimal InputTaxCreditable,
            decimal TotalInputTax,
            DateTime FromDate,
            DateTime ToDate);
    }
}
