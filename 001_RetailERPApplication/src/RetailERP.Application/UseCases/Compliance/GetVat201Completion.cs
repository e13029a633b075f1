/*
 * Builds a VAT201 return for a date range from three repository reads: paged journal entries,
 * sales grouped by VAT category, and an input VAT schedule. Journal lines posted to the VAT Output
 * and VAT Input accounts named in company settings are summed into the two "opening" figures.
 * Sales categories fill the sales and output VAT boxes. Schedule lines are split by keyword
 * matching into capital goods and imported services. The input boxes are then derived from the VAT
 * Input movement and the caller's adjustment, and a boolean compares the computed figures with the
 * account movements.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Application.Dtos.Setup;
using System.Runtime.CompilerServices;

namespace RetailERP.Application.UseCases.Compliance;

/// <summary>
/// Completes an SA VAT201 return for a VAT period from the ledger.
/// Sales are taken per SARS VAT category (standard-rated, zero-rated, exempt). Input VAT
/// from the GL "VAT Input" account is split into capital goods, imported services and
/// standard expenses. Output and input VAT are reconciled against the movements on
/// the GL "VAT Output" and "VAT Input" accounts for the period.
/// </summary>
public sealed class GetVat201Completion
{
    /// <summary>
    /// Number of journal entries requested per call; a shorter page ends paging.
    /// </summary>
    private const int JournalPageSize = 1000;

    private readonly IAccountingRepository _accounting;
    private readonly ICompanySettingsRepository _companySettings;

    public GetVat201Completion(IAccountingRepository accounting, ICompanySettingsRepository companySettings)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
    }

    public async Task<Vat201CompletionDto> ExecuteAsync(DateTime fromUtc, DateTime toUtc, decimal adjustments = 0m, CancellationToken ct = default)
    {
        // An equal start and end date is allowed. A reversed range, or a GL code that resolves to
        // no account, throws InvalidOperationException.
        if (fromUtc > toUtc)
        {
            throw new InvalidOperationException("VAT period start date must be on or before end date.");
        }

        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var vatOutputCode = CompanyGlCodes.VatOutput(settings);
        var vatInputCode = CompanyGlCodes.VatInput(settings);

        var vatOutputAccount = await _accounting.GetAccountByCodeAsync(vatOutputCode, ct)
                               ?? throw new InvalidOperationException($"VAT Output account ({vatOutputCode}) not found.");
        var vatInputAccount = await _accounting.GetAccountByCodeAsync(vatInputCode, ct)
                              ?? throw new InvalidOperationException($"VAT Input account ({vatInputCode}) not found.");

        // These hold the movement within fromUtc..toUtc, not a brought-forward balance. Output is
        // credit minus debit and input is debit minus credit, so each is positive in the account's
        // normal direction. For example, output lines crediting 150 and debiting 20 give 130.
        var vatOutputOpening = 0m;
        var vatInputOpening = 0m;
        await foreach (var entry in LoadJournalEntriesAsync(fromUtc, toUtc, ct))
        {
            if (entry.Lines is null)
                continue;
            foreach (var line in entry.Lines)
            {
                // A line counts toward at most one account. If both codes resolve to the same
                // account, only the output branch accumulates.
                if (line.AccountId == vatOutputAccount.Id)
                    vatOutputOpening += line.Credit - line.Debit;
                else if (line.AccountId == vatInputAccount.Id)
                    vatInputOpening += line.Debit - line.Credit;
            }
        }

        vatOutputOpening = Round2(vatOutputOpening);
        vatInputOpening = Round2(vatInputOpening);

        var categories = await _accounting.GetVatSalesByCategoryAsync(fromUtc, toUtc, ct).ConfigureAwait(false);
        // Categories are matched with ordinal, case-sensitive ==. The first matching row wins, and
        // a missing category becomes null and counts as zero below.
        var standardRated = categories.FirstOrDefault(x => x.SarsVatCategory == "StandardRated");
        var zeroRated = categories.FirstOrDefault(x => x.SarsVatCategory == "ZeroRated");
        var exempt = categories.FirstOrDefault(x => x.SarsVatCategory == "Exempt");

        var inputSchedule = await _accounting.GetVatInputScheduleAsync(fromUtc, toUtc, ct).ConfigureAwait(false);

        // The sales boxes take each category's TotalIncl value, and output VAT takes the
        // standard-rated TotalVat.
        var standardRatedSalesExclVat = Round2(standardRated?.TotalIncl ?? 0m);
        var outputVat = Round2(standardRated?.TotalVat ?? 0m);
        var zeroRatedSalesExclVat = Round2(zeroRated?.TotalIncl ?? 0m);
        var exemptSales = Round2(exempt?.TotalIncl ?? 0m);

        // The VAT Input movement is stored as closingOutputVat. Adding the rounded adjustment
        // gives totalInputVat: a movement of 500.00 with adjustments of 12.345 gives 12.35 and
        // 512.35.
        var closingOutputVat = vatInputOpening;
        var adjustmentsInput = Round2(adjustments);
        var totalInputVat = Round2(closingOutputVat + adjustmentsInput);
        var allocation = AllocateInputTaxComponents(inputSchedule, settings?.VatCapitalGoodsKeywords, settings?.VatImportedServicesKeywords);
        var capitalGoodsInput = allocation.CapitalGoodsInput;
        var importedServicesInput = allocation.ImportedServicesInput;
        // Standard expenses are the remainder after capital goods and imported services, floored
        // at zero. With 500 − 120 − 30 this gives 350. If the allocations exceed the movement, it
        // is 0, so totalInputAllocated can then exceed totalInputVat.
        var standardExpensesInput = Round2(Math.Max(0m, closingOutputVat - capitalGoodsInput - importedServicesInput));
        // The adjustment is reported again as standardInput, and the two remaining input boxes are
        // always zero.
        var standardInput = adjustmentsInput;
        var standardSubInput = 0m;
        var otherInput = 0m;
        var totalInputAllocated = Round2(capitalGoodsInput + standardExpensesInput + standardInput + importedServicesInput + standardSubInput + otherInput);
        // Negative when allocated input exceeds output VAT.
        var netVat = Round2(outputVat - totalInputAllocated);
        // True only when output VAT exactly equals the output movement and the rounded sum of
        // every schedule line's VatAmount equals the input movement. That sum covers all
        // categories, not only the standard-rated lines allocated below.
        var reconciliationDifference = outputVat == vatOutputOpening && Round2(inputSchedule.Sum(x => x.VatAmount)) == vatInputOpening;

        return new Vat201CompletionDto(
            fromUtc,
            toUtc,
            settings?.TradingName,
            settings?.VatNumber,
            standardRatedSalesExclVat,
            zeroRatedSalesExclVat,
            exemptSales,
            outputVat,
            closingOutputVat,
            adjustmentsInput,
            totalInputVat,
            capitalGoodsInput,
            standardExpensesInput,
            standardInput,
            importedServicesInput,
            standardSubInput,
            otherInput,
            totalInputAllocated,
            netVat,
            vatOutputOpening,
            vatInputOpening,
            reconciliationDifference);
    }

    /// <summary>
    /// Streams entries by offset paging and stops on a null, empty or short page. When the total is
    /// an exact multiple of 1000, one extra call returns an empty page. The token reaches each
    /// repository call via EnumeratorCancellation.
    /// </summary>
    private async IAsyncEnumerable<JournalEntryDto> LoadJournalEntriesAsync(
        DateTime fromUtc,
        DateTime toUtc,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var skip = 0;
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

            foreach (var entry in page)
                yield return entry;

            if (page.Count < JournalPageSize)
                yield break;

            // Advances by the number of entries actually returned.
            skip += page.Count;
        }
    }

    /// <summary>
    /// Rounds midpoints away from zero: 2.345 gives 2.35 and −2.345 gives −2.35.
    /// </summary>
    private static decimal Round2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static VatInputAllocation AllocateInputTaxComponents(
        IReadOnlyList<VatInputScheduleLineDto> inputSchedule,
        string? configuredCapitalKeywords,
        string? configuredImportedKeywords)
    {
        // The built-in lists apply when the setting is blank or parses to no entries.
        var capitalGoodsKeywords = ParseKeywords(configuredCapitalKeywords, new[]
        {
            "asset", "capital", "equipment", "machine", "machinery", "vehicle", "motor",
            "furniture", "computer", "laptop", "server", "printer", "forklift", "building", "plant"
        });
        var importedServiceKeywords = ParseKeywords(configuredImportedKeywords, new[]
        {
            "import", "imported", "foreign", "overseas", "non-resident", "non resident", "international"
        });

        decimal capitalGoodsInput = 0m;
        decimal importedServicesInput = 0m;

        // Only standard-rated lines, compared case-insensitively, are allocated. Imported services
        // are tested first, so a line matching both lists, such as "imported laptop", counts only
        // there. Lines matching neither list stay inside the standard-expenses remainder.
        foreach (var line in inputSchedule)
        {
            if (!IsStandardRated(line.SarsVatCategory))
                continue;

            if (IsImportedService(line, importedServiceKeywords))
                importedServicesInput += line.VatAmount;
            else if (IsCapitalGoods(line, capitalGoodsKeywords))
                capitalGoodsInput += line.VatAmount;
        }

        return new VatInputAllocation(
            CapitalGoodsInput: Round2(capitalGoodsInput),
            ImportedServicesInput: Round2(importedServicesInput));
    }

    private static bool IsStandardRated(string? category)
        => string.Equals(category, "StandardRated", StringComparison.OrdinalIgnoreCase);

    private static bool IsCapitalGoods(VatInputScheduleLineDto line, IReadOnlyList<string> keywords)
    {
        // Matching is by substring on lowercased text, so "plant" also matches inside longer
        // words. Keywords are already lowercase, which makes the ordinal Contains case-insensitive
        // in effect. A null field interpolates as empty text.
        var combined = $"{line.ProductCode} {line.Description}".ToLowerInvariant();
        return keywords.Any(combined.Contains);
    }

    private static bool IsImportedService(VatInputScheduleLineDto line, IReadOnlyList<string> keywords)
    {
        // Unlike capital goods, this check also searches the party name.
        var combined = $"{line.PartyName} {line.Description} {line.ProductCode}".ToLowerInvariant();
        return keywords.Any(combined.Contains);
    }

    /// <summary>
    /// A setting of "Laptop, ,SERVER,laptop" yields ["laptop", "server"]: entries are trimmed,
    /// empty ones dropped, lowercased and deduplicated in order.
    /// </summary>
    private static IReadOnlyList<string> ParseKeywords(string? configured, IReadOnlyList<string> defaults)
    {
        if (string.IsNullOrWhiteSpace(configured))
            return defaults;

        var parsed = configured
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return parsed.Count == 0 ? defaults : parsed;
    }

    private sealed record VatInputAllocation(decimal CapitalGoodsInput, decimal ImportedServicesInput);
}
