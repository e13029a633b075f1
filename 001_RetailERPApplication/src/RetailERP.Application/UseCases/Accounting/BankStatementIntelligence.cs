/*
 * Holds per-bank lists of possible column header names, used to map bank statement CSV columns to
 * date, description, amount, debit/credit and reference fields. A caller gets a preset in one of
 * three ways: by key through GetByKey, by bank name through ResolvePresetKeyFromBankName, or by
 * scoring the file's headers in DetectPresetKey. The generic preset is the fallback in each case.
 * Header matching is case-insensitive and accepts equality or a substring in either direction, so
 * short names match loosely.
 */
namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// The header lists hold lowercase candidate names. DetectionHeaders only feed the scoring in
/// DetectPresetKey, and it is empty for the generic preset, which detection skips anyway.
/// </summary>
public sealed record BankStatementImportPreset(
    string Key,
    string DisplayName,
    IReadOnlyList<string> DateHeaders,
    IReadOnlyList<string> DescriptionHeaders,
    IReadOnlyList<string> AmountHeaders,
    IReadOnlyList<string> DebitHeaders,
    IReadOnlyList<string> CreditHeaders,
    IReadOnlyList<string> ReferenceHeaders,
    IReadOnlyList<string> DetectionHeaders);

public static class BankStatementImportPresets
{
    /// <summary>
    /// No preset in All uses this key. GetByKey treats it like a blank key and returns the generic
    /// preset, so real detection has to go through DetectPresetKey.
    /// </summary>
    public const string AutoDetectKey = "AUTO";
    public const string GenericKey = "GENERIC";

    /// <summary>
    /// Order matters, because DetectPresetKey keeps the earlier preset on a tie. The generic entry
    /// must stay in this list: GetByKey falls back to it by recursion, and without it that
    /// recursion would never end.
    /// </summary>
    public static IReadOnlyList<BankStatementImportPreset> All { get; } =
    [
        new(
            "FNB",
            "FNB",
            DateHeaders: ["transaction date", "effective date", "date", "posting date"],
            DescriptionHeaders: ["description", "transaction description", "narrative", "details"],
            AmountHeaders: ["amount", "transaction amount", "value"],
            DebitHeaders: ["debit", "debit amount", "paid out", "withdrawal"],
            CreditHeaders: ["credit", "credit amount", "paid in", "deposit"],
            ReferenceHeaders: ["transaction reference", "reference", "ref", "cheque number", "cheque no"],
            DetectionHeaders: ["transaction date", "effective date", "fnb", "transaction reference"]),
        new(
            "CAPITEC",
            "Capitec",
            DateHeaders: ["date", "transaction date", "posting date"],
            DescriptionHeaders: ["description", "transaction description", "narrative", "details"],
            AmountHeaders: ["amount", "transaction amount"],
            DebitHeaders: ["money out", "debit", "withdrawal", "paid out"],
            CreditHeaders: ["money in", "credit", "deposit", "paid in"],
            ReferenceHeaders: ["reference", "transaction reference", "ref"],
            DetectionHeaders: ["money in", "money out", "capitec", "fee"]),
        new(
            "ABSA",
            "ABSA",
            DateHeaders: ["date", "transaction date", "value date", "posting date"],
            DescriptionHeaders: ["description", "transaction description", "narrative", "particulars"],
            AmountHeaders: ["amount", "transaction amount"],
            DebitHeaders: ["debit", "debit amount", "withdrawal", "paid out"],
            CreditHeaders: ["credit", "credit amount", "deposit", "paid in"],
            ReferenceHeaders: ["reference", "transaction reference", "cheque number", "ref"],
            DetectionHeaders: ["debit amount", "credit amount", "absa", "transaction description"]),
        new(
            "STANDARD_BANK",
            "Standard Bank",
            DateHeaders: ["date", "transaction date", "value date", "posting date"],
            DescriptionHeaders: ["description", "transaction description", "narrative", "details"],
            AmountHeaders: ["amount", "transaction amount", "value"],
            DebitHeaders: ["debit", "debit amount", "withdrawal", "paid out"],
            CreditHeaders: ["credit", "credit amount", "deposit", "paid in"],
            ReferenceHeaders: ["reference", "transaction reference", "ref", "cheque number"],
            DetectionHeaders: ["standard bank", "debit amount", "credit amount", "transaction description"]),
        new(
            "NEDBANK",
            "Nedbank",
            DateHeaders: ["date", "transaction date", "value date", "posting date"],
            DescriptionHeaders: ["description", "transaction details", "transaction description", "narrative"],
            AmountHeaders: ["amount", "transaction amount", "value"],
            DebitHeaders: ["debit", "debit amount", "withdrawal", "paid out"],
            CreditHeaders: ["credit", "credit amount", "deposit", "paid in"],
            ReferenceHeaders: ["reference", "transaction reference", "ref"],
            DetectionHeaders: ["transaction details", "nedbank", "debit amount", "credit amount"]),
        new(
            GenericKey,
            "Generic / Other",
            DateHeaders: ["date", "transaction date", "posting date", "value date", "trans date"],
            DescriptionHeaders: ["description", "narrative", "details", "particulars", "memo"],
            AmountHeaders: ["amount", "value", "transaction amount", "net amount"],
            DebitHeaders: ["debit", "withdrawal", "payments", "paid out"],
            CreditHeaders: ["credit", "deposit", "receipts", "paid in"],
            ReferenceHeaders: ["reference", "ref", "cheque", "cheque no", "eft reference", "transaction reference"],
            DetectionHeaders: [])
    ];

    public static BankStatementImportPreset GetByKey(string? key)
    {
        // Blank keys, the auto key and unknown keys all end up as the generic preset, so this
        // method never returns null.
        if (string.IsNullOrWhiteSpace(key) || string.Equals(key, AutoDetectKey, StringComparison.OrdinalIgnoreCase))
            return GetByKey(GenericKey);

        return All.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase))
               ?? GetByKey(GenericKey);
    }

    public static string? ResolvePresetKeyFromBankName(string? bankName)
    {
        // Trimmed and lowercased so the ordinal Contains checks below work regardless of case. An
        // empty result means there is no name to match.
        var normalized = (bankName ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized.Length == 0)
            return null;

        // Checks run in order and use plain substring tests, so the first hit wins. For example,
        // any name containing "standard" maps to STANDARD_BANK.
        if (normalized.Contains("fnb", StringComparison.Ordinal) || normalized.Contains("first national", StringComparison.Ordinal))
            return "FNB";
        if (normalized.Contains("capitec", StringComparison.Ordinal))
            return "CAPITEC";
        if (normalized.Contains("absa", StringComparison.Ordinal))
            return "ABSA";
        if (normalized.Contains("standard", StringComparison.Ordinal))
            return "STANDARD_BANK";
        if (normalized.Contains("nedbank", StringComparison.Ordinal))
            return "NEDBANK";

        // Returns null rather than GenericKey, so the caller can choose its own fallback, such as
        // header detection.
        return null;
    }

    public static string DetectPresetKey(IReadOnlyList<string> normalizedHeaders)
    {
        // The headers are joined with spaces so the display-name check can match a name that spans
        // text inside one header.
        var joined = string.Join(" ", normalizedHeaders);
        var bestKey = GenericKey;
        var bestScore = 0;

        foreach (var preset in All.Where(x => x.Key != GenericKey))
        {
            // Scoring works like this: each detection hint found adds 3, each date, description or
            // amount candidate found adds 1, and a display-name match adds 2. For example, with
            // headers "date", "description", "money in" and "money out", the second preset scores
            // 3 + 3 for its hints. It then scores 3 for dates, since "date" also sits inside
            // "transaction date" and "posting date". It scores 2 for descriptions. That gives 11
            // in total.
            var score = 0;
            foreach (var hint in preset.DetectionHeaders)
            {
                if (HeaderExists(normalizedHeaders, hint))
                    score += 3;
            }

            foreach (var common in preset.DateHeaders.Concat(preset.DescriptionHeaders).Concat(preset.AmountHeaders))
            {
                if (HeaderExists(normalizedHeaders, common))
                    score++;
            }

            if (joined.Contains(preset.DisplayName, StringComparison.OrdinalIgnoreCase))
                score += 2;

            // The comparison is strictly greater, so a tie keeps the preset found first in All.
            if (score > bestScore)
            {
                bestScore = score;
                bestKey = preset.Key;
            }
        }

        // A score of at least 3 is needed, which means one detection hint or three common header
        // matches. Anything weaker returns the generic preset.
        return bestScore >= 3 ? bestKey : GenericKey;
    }

    /// <summary>
    /// This counts a match when the two strings are equal, when the header contains the candidate,
    /// or when the candidate contains the header, ignoring case in every test.
    /// </summary>
    private static bool HeaderExists(IReadOnlyList<string> headers, string candidate) =>
        headers.Any(header =>
            string.Equals(header, candidate, StringComparison.OrdinalIgnoreCase)
            || header.Contains(candidate, StringComparison.OrdinalIgnoreCase)
            || candidate.Contains(header, StringComparison.OrdinalIgnoreCase));
}
