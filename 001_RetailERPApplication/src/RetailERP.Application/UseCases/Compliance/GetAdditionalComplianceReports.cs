/*
 * Assembles a set of compliance schedules for a date range from three VAT use cases and every
 * journal entry posted in that range. Journals are paged in from the accounting repository, and
 * their account ids are turned into account codes. Each journal is then tested against
 * comma-separated account codes from company settings, or against keyword lists in its reference
 * and line memos. The dividend, interest and royalty lists built this way feed the IT14SD variance
 * table alongside the VAT totals, while the document register lists every VAT document and
 * journal. Amounts are rounded to two decimals, half away from zero.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Application.UseCases.Compliance;

public sealed class GetAdditionalComplianceReports
{
    private readonly IAccountingRepository _accounting;
    /// <summary>
    /// The code tolerates a null settings result: every mapped code list then parses as empty, and
    /// journals can match a schedule only through keywords.
    /// </summary>
    private readonly ICompanySettingsRepository _companySettings;
    private readonly GetVat201Completion _vat201;
    private readonly GetVatOutputSchedule _vatOutput;
    private readonly GetVatInputSchedule _vatInput;

    public GetAdditionalComplianceReports(
        IAccountingRepository accounting,
        ICompanySettingsRepository companySettings,
        GetVat201Completion vat201,
        GetVatOutputSchedule vatOutput,
        GetVatInputSchedule vatInput)
    {
        // Each dependency is checked once here, so a missing one fails at construction rather than
        // partway through building a report.
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _vat201 = vat201 ?? throw new ArgumentNullException(nameof(vat201));
        _vatOutput = vatOutput ?? throw new ArgumentNullException(nameof(vatOutput));
        _vatInput = vatInput ?? throw new ArgumentNullException(nameof(vatInput));
    }

    public async Task<AdditionalComplianceReportsDto> ExecuteAsync(
        DateTime fromUtc,
        DateTime toUtc,
        decimal vatAdjustments = 0m,
        CancellationToken ct = default)
    {
        // Each call is awaited before the next one starts. Account codes can only be resolved
        // after the journals are loaded. BuildIt14Sd needs the DWT, IT3(b) and IT3(c) lists
        // already built. vatAdjustments is passed only to the VAT201 completion.
        var vat = await _vat201.ExecuteAsync(fromUtc, toUtc, vatAdjustments, ct).ConfigureAwait(false);
        var output = await _vatOutput.ExecuteAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
        var input = await _vatInput.ExecuteAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
        var journals = await LoadJournalEntriesAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var accountCodesById = await ResolveAccountCodesByIdAsync(journals, ct).ConfigureAwait(false);

        var dwt = BuildDwt(journals, settings, accountCodesById);
        // One builder serves both certificate schedules; only the settings code list, keyword list
        // and note text differ. Each schedule tests every journal independently, so a journal
        // whose memo mentions both interest and a dividend appears in both lists.
        var it3b = BuildThirdPartyReturns(journals, settings?.It3bInterestAccountCodes, InterestKeywords, "Interest income certificate.", accountCodesById);
        var it3c = BuildThirdPartyReturns(journals, settings?.It3cRoyaltyAccountCodes, RoyaltyKeywords, "Royalty income certificate.", accountCodesById);
        var it14Sd = BuildIt14Sd(vat, output, input, dwt, it3b, it3c);
        var register = BuildDocumentRegister(output, input, journals);
        var intercompany = BuildIntercompany(journals, settings?.IntercompanyAccountCodes, accountCodesById);

        return new AdditionalComplianceReportsDto(dwt, it3b, it3c, it14Sd, register, intercompany);
    }

    /// <summary>
    /// Reads pages of 500 until a page is empty or short. For example, 1,200 entries give pages of
    /// 500, 500 and 200, and reading stops after the third because 200 is under 500. Exactly 1,000
    /// entries need a third call that returns nothing.
    /// </summary>
    private async Task<IReadOnlyList<JournalEntryDto>> LoadJournalEntriesAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct)
    {
        var all = new List<JournalEntryDto>();
        var skip = 0;
        const int take = 500;

        while (true)
        {
            var page = await _accounting.SearchJournalEntriesAsync(fromUtc, toUtc, null, skip, take, ct).ConfigureAwait(false);
            if (page.Count == 0)
            {
                break;
            }

            all.AddRange(page);
            if (page.Count < take)
            {
                break;
            }

            skip += take;
        }

        return all;
    }

    private async Task<IReadOnlyDictionary<Guid, string>> ResolveAccountCodesByIdAsync(
        IReadOnlyList<JournalEntryDto> journals,
        CancellationToken ct)
    {
        // Distinct ids mean one repository lookup per account rather than one per journal line.
        var ids = journals
            .SelectMany(j => j.Lines)
            .Select(l => l.AccountId)
            .Distinct()
            .ToList();

        var map = new Dictionary<Guid, string>();
        foreach (var id in ids)
        {
            var account = await _accounting.GetAccountByIdAsync(id, ct).ConfigureAwait(false);
            // Accounts that aren't found or have a blank code are left out of the map, so lines
            // posted to them can match a schedule only through keywords.
            if (!string.IsNullOrWhiteSpace(account?.Code))
            {
                map[id] = account!.Code.Trim();
            }
        }

        return map;
    }

    private static IReadOnlyList<DwtWithholdingLineDto> BuildDwt(
        IReadOnlyList<JournalEntryDto> journals,
        CompanySettingsDto settings,
        IReadOnlyDictionary<Guid, string> accountCodesById)
    {
        var mappedCodes = ParseCodes(settings?.DwtDividendAccountCodes);
        var rows = new List<DwtWithholdingLineDto>();

        foreach (var entry in journals)
        {
            if (!MatchesMappedOrKeyword(entry, mappedCodes, DividendKeywords, accountCodesById))
            {
                continue;
            }

            // Gross is the credit total when positive, otherwise the debit total. At the fixed 20%
            // rate, a gross of 1,000.05 withholds Round2(200.01) = 200.01 and nets 800.04. Net is
            // taken from the unrounded gross.
            var gross = entry.TotalCredit > 0m ? entry.TotalCredit : entry.TotalDebit;
            const decimal rate = 20m;
            var withholding = Round2(gross * (rate / 100m));
            var net = Round2(gross - withholding);
            rows.Add(new DwtWithholdingLineDto(
                entry.PostedUtc,
                entry.Reference ?? entry.JournalNumber,
                ResolveCounterparty(entry),
                "Dividend",
                Round2(gross),
                rate,
                withholding,
                net));
        }

        // Rows are sorted after projection by date and then by the reference shown, which falls
        // back to the journal number only when the reference is null.
        return rows.OrderBy(x => x.DocumentDate).ThenBy(x => x.Reference).ToList();
    }

    private static IReadOnlyList<ThirdPartyReturnLineDto> BuildThirdPartyReturns(
        IReadOnlyList<JournalEntryDto> journals,
        string? mappedAccountCodes,
        IReadOnlyList<string> keywords,
        string notes,
        IReadOnlyDictionary<Guid, string> accountCodesById)
    {
        var mappedCodes = ParseCodes(mappedAccountCodes);
        return journals
            .Where(j => MatchesMappedOrKeyword(j, mappedCodes, keywords, accountCodesById))
            .OrderBy(j => j.PostedUtc)
            .ThenBy(j => j.JournalNumber)
            .Select(j =>
            {
                // Uses the same gross choice as the DWT schedule; the fourth value is always empty
                // in this builder.
                var amount = j.TotalCredit > 0m ? j.TotalCredit : j.TotalDebit;
                return new ThirdPartyReturnLineDto(
                    j.PostedUtc,
                    j.Reference ?? j.JournalNumber,
                    ResolveCounterparty(j),
                    string.Empty,
                    Round2(amount),
                    notes);
            })
            .ToList();
    }

    private static IReadOnlyList<It14SdVarianceLineDto> BuildIt14Sd(
        Vat201CompletionDto vat,
        IReadOnlyList<VatOutputScheduleLineDto> output,
        IReadOnlyList<VatInputScheduleLineDto> input,
        IReadOnlyList<DwtWithholdingLineDto> dwt,
        IReadOnlyList<ThirdPartyReturnLineDto> it3b,
        IReadOnlyList<ThirdPartyReturnLineDto> it3c)
    {
        // Each schedule is summed first and then rounded once.
        var outputVat = Round2(output.Sum(x => x.VatAmount));
        var inputVat = Round2(input.Sum(x => x.VatAmount));
        var dwtWithheld = Round2(dwt.Sum(x => x.WithholdingAmount));
        var interest = Round2(it3b.Sum(x => x.Amount));
        var royalties = Round2(it3c.Sum(x => x.Amount));

        // Only the two VAT rows compare independent figures: variance is the VAT201 box minus the
        // schedule total, so box 4 of 15,000.00 against a schedule sum of 14,999.50 shows 0.50.
        // The other three rows put the same total in both columns, so their variance is always
        // zero.
        return new List<It14SdVarianceLineDto>
        {
            new("VAT output", vat.Box4TotalOutputTax, outputVat, Round2(vat.Box4TotalOutputTax - outputVat), "VAT201 box 4 vs output schedule."),
            new("VAT input", vat.Box14TotalInputTaxForPeriod, inputVat, Round2(vat.Box14TotalInputTaxForPeriod - inputVat), "VAT201 box 14 vs input schedule."),
            new("DWT withheld", dwtWithheld, dwtWithheld, 0m, "Derived from DWT-001 schedule transactions."),
            new("IT3(b) interest", interest, interest, 0m, "Derived from journal references/memos tagged as interest."),
            new("IT3(c) royalties", royalties, royalties, 0m, "Derived from journal references/memos tagged as royalties.")
        };
    }

    private static IReadOnlyList<DocumentRegisterLineDto> BuildDocumentRegister(
        IReadOnlyList<VatOutputScheduleLineDto> output,
        IReadOnlyList<VatInputScheduleLineDto> input,
        IReadOnlyList<JournalEntryDto> journals)
    {
        var rows = new List<DocumentRegisterLineDto>();
        // Output and input schedule lines are copied with their own excl, VAT and incl amounts and
        // labelled with their source.
        rows.AddRange(output.Select(x => new DocumentRegisterLineDto(
            x.DocumentDate, "Invoice", x.DocumentNumber, x.PartyName, Round2(x.AmountExcl), Round2(x.VatAmount), Round2(x.AmountIncl), "VAT Output Schedule")));
        rows.AddRange(input.Select(x => new DocumentRegisterLineDto(
            x.DocumentDate, "Supplier Document", x.DocumentNumber, x.PartyName, Round2(x.AmountExcl), Round2(x.VatAmount), Round2(x.AmountIncl), "VAT Input Schedule")));
        // Journals carry no VAT here. The excl column is the absolute gap between the debit and
        // credit totals, and the incl column is the debit total when positive, otherwise the
        // credit total. A balanced journal of 500 debit and 500 credit shows 0.00 excl and 500.00
        // incl.
        rows.AddRange(journals.Select(x => new DocumentRegisterLineDto(
            x.PostedUtc, "Journal", x.JournalNumber, ResolveCounterparty(x), Round2(Math.Abs(x.TotalDebit - x.TotalCredit)), 0m, Round2(x.TotalDebit > 0m ? x.TotalDebit : x.TotalCredit), "General Journal")));

        // Rows on the same date are ordered by document type and then by number ignoring case, so
        // each day's invoices, journals and supplier documents group together.
        return rows.OrderBy(x => x.DocumentDate).ThenBy(x => x.DocumentType).ThenBy(x => x.DocumentNumber, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IReadOnlyList<IntercompanyScheduleLineDto> BuildIntercompany(
        IReadOnlyList<JournalEntryDto> journals,
        string? mappedAccountCodes,
        IReadOnlyDictionary<Guid, string> accountCodesById)
    {
        var mappedCodes = ParseCodes(mappedAccountCodes);
        return journals
            .Where(j => MatchesMappedOrKeyword(j, mappedCodes, IntercompanyKeywords, accountCodesById))
            .OrderBy(j => j.PostedUtc)
            .ThenBy(j => j.JournalNumber)
            .Select(j =>
            {
                // Both sides are rounded before the net is taken, so the net matches the displayed
                // columns; for example, a debit of 1,200.00 and a credit of 200.00 give a net of
                // 1,000.00.
                var debit = Round2(j.TotalDebit);
                var credit = Round2(j.TotalCredit);
                return new IntercompanyScheduleLineDto(
                    j.PostedUtc,
                    j.Reference ?? j.JournalNumber,
                    ResolveCounterparty(j),
                    ResolveDescription(j),
                    debit,
                    credit,
                    Round2(debit - credit));
            })
            .ToList();
    }

    private static string ResolveCounterparty(JournalEntryDto journal)
    {
        // Takes the first line, in line order, with a non-blank target name; a journal with none
        // is shown as "Unspecified".
        var fromLine = journal.Lines.Select(l => l.TargetName).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        return string.IsNullOrWhiteSpace(fromLine) ? "Unspecified" : fromLine!;
    }

    private static string ResolveDescription(JournalEntryDto journal)
    {
        // Prefers the first non-blank line memo, then the journal reference, then the journal
        // number.
        var fromLineMemo = journal.Lines.Select(l => l.Memo).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
        return string.IsNullOrWhiteSpace(fromLineMemo) ? (journal.Reference ?? journal.JournalNumber) : fromLineMemo!;
    }

    // Every character that is not a letter or digit reads as a space, so " ic " finds IC as a word
    // (after a space, '|', ':' or '/', or at either end) but not at the end of "public" or "electric".
    private static bool ContainsAny(string? value, IReadOnlyList<string> keywords) =>
        !string.IsNullOrWhiteSpace(value) &&
        keywords.Any(k => (" " + new string(value.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()) + " ")
            .Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits a comma-separated settings value into a case-insensitive set, so " 4100, ,4200 "
    /// yields 4100 and 4200, and null or blank text yields an empty set.
    /// </summary>
    private static HashSet<string> ParseCodes(string? text) =>
        (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(x => x.Trim())
        .Where(x => x.Length > 0)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static bool MatchesMappedOrKeyword(
        JournalEntryDto entry,
        IReadOnlySet<string> mappedCodes,
        IReadOnlyList<string> keywords,
        IReadOnlyDictionary<Guid, string> accountCodesById)
    {
        // Mapped codes are tried only when some are configured, and a miss still falls through to
        // keyword matching, so configuring codes adds matches but never removes keyword ones.
        // Because the set ignores case, an account code "a100" matches a mapped "A100".
        if (mappedCodes.Count > 0 &&
            entry.Lines.Any(line =>
                accountCodesById.TryGetValue(line.AccountId, out var code) &&
                mappedCodes.Contains(code)))
        {
            return true;
        }

        // Keywords are searched in the reference and in every line memo, not in target names.
        return ContainsAny(entry.Reference, keywords) || entry.Lines.Any(l => ContainsAny(l.Memo, keywords));
    }

    /// <summary>
    /// Midpoint values round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35, where
    /// to-even rounding would give 2.34 and -2.34.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keywords other than " ic " match anywhere inside the normalised text, so "interest" also
    /// matches "interests" and "dividend" also matches "dividends".
    /// </summary>
    private static readonly string[] IntercompanyKeywords = { "intercompany", " ic ", "group loan", "due to group", "due from group" };
    private static readonly string[] DividendKeywords = { "dividend", "dwt", "withholding" };
    private static readonly string[] InterestKeywords = { "interest", "it3b" };
    private static readonly string[] RoyaltyKeywords = { "royalty", "it3c" };
}
