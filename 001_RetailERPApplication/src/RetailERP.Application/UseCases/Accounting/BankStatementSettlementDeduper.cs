/*
 * Removes repeated card-settlement lines from a parsed bank statement import, checking both within
 * the import and against lines already stored. A line counts as a settlement when its description
 * mentions card machine sales or PosSettle. Settlement lines with the same day and amount form one
 * family, and only one line per family is kept. Other lines pass through untouched. The result is
 * a copy of the parsed result with filtered lines and a message giving the number of lines
 * skipped.
 */
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public static class BankStatementSettlementDeduper
{
    public static bool IsCardSettlementDescription(string? description)
    {
        // A null description becomes empty, and uppercasing makes the ordinal checks
        // case-insensitive.
        var desc = (description ?? string.Empty).ToUpperInvariant();
        return desc.Contains("CARD MACHINE SALES", StringComparison.Ordinal)
               || desc.Contains("POSSETTLE", StringComparison.Ordinal);
    }

    /// <summary>
    /// Among settlement lines, those worded "CARD MACHINE" sort first. This means the line kept for
    /// a family carries that wording rather than a PosSettle one.
    /// </summary>
    public static bool PrefersCanonicalWording(string? description) =>
        (description ?? string.Empty).ToUpperInvariant().Contains("CARD MACHINE", StringComparison.Ordinal);

    /// <summary>
    /// The time of day is dropped and the amount is formatted to two decimals, so 100.5 and 100.50
    /// share a key, while a negative and a positive amount do not.
    /// </summary>
    public static string BuildSettlementFamilyKey(DateTime statementDate, decimal amount) =>
        $"{statementDate:yyyy-MM-dd}|{amount:0.00}|CARD_SETTLEMENT";

    public static BankStatementCsvParseResultDto Apply(
        BankStatementCsvParseResultDto parsed,
        IEnumerable<(DateTime StatementDate, decimal Amount, string? Description)>? existingLines = null)
    {
        if (parsed is null) throw new ArgumentNullException(nameof(parsed));

        // The set is seeded with stored settlement lines, so any import line matching one of them
        // is skipped.
        var knownSettlementKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (existingLines is not null)
        {
            foreach (var existing in existingLines)
            {
                if (IsCardSettlementDescription(existing.Description))
                    knownSettlementKeys.Add(BuildSettlementFamilyKey(existing.StatementDate, existing.Amount));
            }
        }

        // This order decides which duplicate survives: settlement lines come first, canonical
        // wording next, then original position as a stable tiebreak.
        var ordered = parsed.Lines
            .Select((line, index) => (line, index))
            .OrderBy(x => IsCardSettlementDescription(x.line.Description) ? 0 : 1)
            .ThenBy(x => PrefersCanonicalWording(x.line.Description) ? 0 : 1)
            .ThenBy(x => x.index)
            .Select(x => x.line)
            .ToList();

        var deduped = new List<BankStatementImportLineDto>(ordered.Count);
        var skipped = 0;

        foreach (var line in ordered)
        {
            if (!IsCardSettlementDescription(line.Description))
            {
                deduped.Add(line);
                continue;
            }

            var key = BuildSettlementFamilyKey(line.StatementDate, line.Amount);
            // When Add returns false, this family has already been kept or stored, so the line is
            // dropped and counted.
            if (!knownSettlementKeys.Add(key))
            {
                skipped++;
                continue;
            }

            deduped.Add(line);
        }

        // Restores the statement's row order, which the sorting above had changed.
        deduped = deduped
            .OrderBy(x => x.SourceRowNumber)
            .ThenBy(x => x.StatementDate)
            .ToList();

        // The errors are copied so the parsed input's list is not changed. The skip notice is
        // added as an error entry.
        var errors = parsed.Errors.ToList();
        if (skipped > 0)
        {
            errors.Add($"Skipped {skipped} duplicate card settlement line(s) " +
                       "(same date + amount as an existing Card Machine Sales / PosSettle entry).");
        }

        // Builds the result with a with-expression, so every other property of the parsed result
        // carries over unchanged.
        return parsed with
        {
            Lines = deduped,
            Errors = errors
        };
    }
}
