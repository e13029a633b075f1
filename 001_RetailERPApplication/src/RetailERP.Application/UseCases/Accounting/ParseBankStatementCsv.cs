/*
 * Turns CSV bank statement text into signed statement lines plus per-row error messages. Execute
 * splits the text into rows, normalises the first row as headers, picks an import preset (an
 * explicit key, or one detected from the headers), and maps the date, description, amount, debit,
 * credit and reference columns by loose header matching, falling back to fixed positions when no
 * named column matches. Each data row is then checked in a fixed order (date, description, amount,
 * non-zero); a failing row adds a message and is skipped rather than stopping the import. All
 * helpers are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting
{
    public sealed class ParseBankStatementCsv
    {
        /// <summary>
        /// Blank input, no rows or a missing required column returns early through EmptyResult with
        /// no lines; after that, bad rows only add messages and never end the loop.
        /// </summary>
        public BankStatementCsvParseResultDto Execute(string csvContent, string? presetKey = null)
        {
            if (string.IsNullOrWhiteSpace(csvContent))
                return EmptyResult("GENERIC", "Generic / Other", new[] { "The selected file is empty." });

            var rows = ParseRows(csvContent);
            if (rows.Count == 0)
                return EmptyResult("GENERIC", "Generic / Other", new[] { "No data rows were found in the CSV file." });

            // Headers are trimmed and lower-cased once here, so both preset detection and
            // FindColumn see the same normalised text.
            var headers = rows[0].Select(NormalizeHeader).ToList();
            var preset = BankStatementImportPresets.GetByKey(ResolvePresetKey(presetKey, headers));

            // Each lookup returns the first header index matching any of the preset's candidates,
            // or -1, so one header can satisfy several lookups if its text fits more than one
            // candidate list.
            var dateIdx        = FindColumn(headers, preset.DateHeaders);
            var descIdx        = FindColumn(headers, preset.DescriptionHeaders);
            var amountIdx      = FindColumn(headers, preset.AmountHeaders);
            var debitIdx       = FindColumn(headers, preset.DebitHeaders);
            var creditIdx      = FindColumn(headers, preset.CreditHeaders);
            var referenceIdx   = FindColumn(headers, preset.ReferenceHeaders);

            // Fall back to positional detection if none of the named headers matched.
            var hasHeaderRow = dateIdx >= 0 || descIdx >= 0 || amountIdx >= 0 || debitIdx >= 0 || creditIdx >= 0;
            // The reference column is left out of the header test, so a first row whose only match
            // is a reference header is still read as data.
            var startRow = hasHeaderRow ? 1 : 0;
            if (!hasHeaderRow)
            {
                // With four or more cells in the first row this gives date 0, description 1,
                // amount 2, reference 3; debit and credit stay -1, so the amount must come from
                // column 2.
                dateIdx      = 0;
                descIdx      = rows[0].Count > 1 ? 1 : -1;
                amountIdx    = rows[0].Count > 2 ? 2 : -1;
                referenceIdx = rows[0].Count > 3 ? 3 : -1;
            }

            if (dateIdx < 0)
                return EmptyResult(preset.Key, preset.DisplayName,
                    new[] { $"Could not find a Date column for the {preset.DisplayName} format." });

            if (descIdx < 0)
                return EmptyResult(preset.Key, preset.DisplayName,
                    new[] { $"Could not find a Description column for the {preset.DisplayName} format." });

            // Amount is derived from the Amount column OR from Debit/Credit columns.
            if (amountIdx < 0 && (debitIdx < 0 || creditIdx < 0))
                return EmptyResult(preset.Key, preset.DisplayName,
                    new[] { $"Could not find Amount or Debit/Credit columns for the {preset.DisplayName} format." });

            // Rows that pass every check become lines; rows that fail become messages, and both
            // lists go into the result.
            var lines  = new List<BankStatementImportLineDto>();
            var errors = new List<string>();

            for (var i = startRow; i < rows.Count; i++)
            {
                var cols = rows[i];
                // Rows whose cells are all blank, such as ",,,", are skipped without a message.
                if (cols.All(string.IsNullOrWhiteSpace)) continue;

                // Numbering is 1-based over the non-blank lines kept by ParseRows, with the header
                // row counted as row 1.
                var rowNumber = i + 1;

                var dateRaw = Safe(cols, dateIdx);
                if (!TryParseDate(dateRaw, out var date))
                {
                    errors.Add($"Row {rowNumber}: invalid date '{dateRaw}'.");
                    continue;
                }

                var description = Safe(cols, descIdx).Trim();
                if (description.Length == 0)
                {
                    errors.Add($"Row {rowNumber}: description is required.");
                    continue;
                }

                // Resolve amount: prefer the Amount column; fall back to Debit/Credit.
                if (!TryResolveAmount(cols, amountIdx, debitIdx, creditIdx, out var amount, out var amountErr))
                {
                    errors.Add($"Row {rowNumber}: {amountErr}");
                    continue;
                }

                // An empty amount cell parses as zero in TryParseDecimal, so a row with no amount
                // lands here instead of in the amount error above.
                if (amount == 0m)
                {
                    errors.Add($"Row {rowNumber}: amount is zero and was skipped.");
                    continue;
                }

                var reference = NullIfWhiteSpace(Safe(cols, referenceIdx));
                lines.Add(new BankStatementImportLineDto(date, description, amount, reference, rowNumber));
            }

            // Gives the caller one explanation when the file held only a header or only blank data
            // rows.
            if (lines.Count == 0 && errors.Count == 0)
                errors.Add("No importable statement lines were found.");

            // HasErrors is true only when there are errors and no lines; a file with some good
            // rows and some rejected rows still reports false while listing the rejections.
            return new BankStatementCsvParseResultDto(lines, errors, errors.Count > 0 && lines.Count == 0,
                preset.Key, preset.DisplayName);
        }

        // ---- private helpers -----------------------------------------------

        private static string ResolvePresetKey(string? presetKey, IReadOnlyList<string> normalizedHeaders)
        {
            // An explicit key other than "AUTO" is passed through unchanged, whatever the headers
            // say.
            if (!string.IsNullOrWhiteSpace(presetKey)
                && !string.Equals(presetKey, "AUTO", StringComparison.OrdinalIgnoreCase))
                return presetKey;

            return BankStatementImportPresets.DetectPresetKey(normalizedHeaders);
        }

        private static BankStatementCsvParseResultDto EmptyResult(
            string presetKey, string presetName, IReadOnlyList<string> errors) =>
            new(Array.Empty<BankStatementImportLineDto>(), errors, HasErrors: true, presetKey, presetName);

        /// <summary>
        /// Derives a signed amount (positive = money in, negative = money out) from either a
        /// dedicated Amount column or a Debit + Credit column pair.
        /// Convention: positive = credit/received, negative = debit/paid.
        /// </summary>
        private static bool TryResolveAmount(
            IReadOnlyList<string> cols,
            int amountIdx, int debitIdx, int creditIdx,
            out decimal amount, out string error)
        {
            // A found Amount column always wins; if its value will not parse, the row fails and
            // the Debit and Credit columns are not tried.
            if (amountIdx >= 0)
            {
                var raw = Safe(cols, amountIdx);
                if (TryParseDecimal(raw, out amount))
                {
                    error = string.Empty;
                    return true;
                }
                error = $"invalid amount '{raw}'";
                amount = 0;
                return false;
            }

            // Debit/Credit pair: positive Credit = inflow, positive Debit = outflow
            var debit  = 0m;
            var credit = 0m;

            // Signs in the source are dropped with Math.Abs, and a cell that will not parse is
            // treated as 0 instead of failing the row.
            if (debitIdx >= 0 && TryParseDecimal(Safe(cols, debitIdx),  out var d)) debit  = Math.Abs(d);
            if (creditIdx >= 0 && TryParseDecimal(Safe(cols, creditIdx), out var c)) credit = Math.Abs(c);

            // For example, debit 50 and credit 200 on one row give +150; debit 200 and credit 50
            // give -150.
            if (debit > 0m && credit > 0m)
            {
                // Unusual: both debit and credit on the same row — net it out
                amount = credit - debit;
                error  = string.Empty;
                return true;
            }

            if (debit > 0m)
            {
                amount = -debit;
                error  = string.Empty;
                return true;
            }

            if (credit > 0m)
            {
                amount = credit;
                error  = string.Empty;
                return true;
            }

            amount = 0m;
            error  = "no amount found in Debit/Credit columns";
            return false;
        }

        private static List<List<string>> ParseRows(string csvContent)
        {
            // Each physical line becomes one row, so a quoted field containing a line break is
            // split across two rows.
            var lines = csvContent.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var rows  = new List<List<string>>();
            foreach (var rawLine in lines)
            {
                // Blank lines are dropped here, which shifts the row numbers reported by Execute.
                if (string.IsNullOrWhiteSpace(rawLine)) continue;
                rows.Add(ParseCsvLine(rawLine));
            }
            return rows;
        }

        private static List<string> ParseCsvLine(string line)
        {
            var cols    = new List<string>();
            var inQuote = false;
            var sb      = new StringBuilder();

            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];

                if (ch == '"')
                {
                    // Inside quotes a doubled quote becomes one literal quote and the second one
                    // is consumed.
                    if (inQuote && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        // Other quotes only switch quoted mode and are not kept, so commas between
                        // them stay in the field.
                        inQuote = !inQuote;
                    }
                    continue;
                }

                if (ch == ',' && !inQuote)
                {
                    cols.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }

                sb.Append(ch);
            }

            // The final field is always added, so "a,b," yields three fields with the last one
            // empty.
            cols.Add(sb.ToString());
            return cols;
        }

        private static int FindColumn(IReadOnlyList<string> headers, IReadOnlyList<string> candidates)
        {
            for (var i = 0; i < headers.Count; i++)
            {
                var header = headers[i];
                if (candidates.Any(candidate => HeadersMatch(header, candidate)))
                    return i;
            }
            return -1;
        }

        private static bool HeadersMatch(string header, string candidate)
        {
            // An empty header must be rejected first, because every candidate contains the empty
            // string and would otherwise match it.
            if (string.IsNullOrEmpty(header)) return false;
            if (string.Equals(header, candidate, StringComparison.OrdinalIgnoreCase)) return true;
            // Matching is by substring in both directions, so a header "transaction date" matches
            // the candidate "date", and FindColumn takes the leftmost header that matches.
            if (header.Contains(candidate, StringComparison.OrdinalIgnoreCase)) return true;
            if (candidate.Contains(header, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string NormalizeHeader(string value) =>
            (value ?? string.Empty).Trim().ToLowerInvariant();

        private static string Safe(IReadOnlyList<string> cols, int idx) =>
            idx >= 0 && idx < cols.Count ? cols[idx] : string.Empty;

        private static string? NullIfWhiteSpace(string value)
        {
            var trimmed = (value ?? string.Empty).Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }

        private static bool TryParseDecimal(string? raw, out decimal value)
        {
            var text = (raw ?? string.Empty).Trim();
            // An empty cell counts as a successful parse of 0, which lets one empty side of a
            // Debit/Credit pair pass.
            if (text.Length == 0) { value = 0m; return true; }

            // Every letter R in either case and every space is removed before parsing, so a value
            // like "R 1 250.00" becomes "1250.00".
            text = text.Replace("R", string.Empty, StringComparison.OrdinalIgnoreCase)
                       .Replace(" ", string.Empty)
                       .Trim();

            // Invariant culture is tried first so "1,250.50" reads as 1250.50; current culture is
            // tried only if that fails.
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                return true;

            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out value);
        }

        private static bool TryParseDate(string? raw, out DateTime value)
        {
            var text = (raw ?? string.Empty).Trim();
            if (text.Length == 0) { value = default; return false; }

            // Day-first patterns come before month-first ones, so a value whose first two parts
            // are both 12 or less is read as day then month.
            var formats = new[]
            {
                "dd/MM/yyyy", "d/M/yyyy",
                "yyyy-MM-dd", "yyyy/MM/dd",
                "dd-MM-yyyy", "d-M-yyyy",
                "MM/dd/yyyy", "M/d/yyyy",
                "dd MMM yyyy", "d MMM yyyy",
            };

            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
                return true;

            // General parsing in current culture and then invariant culture catches layouts
            // outside the fixed list.
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)) return true;
            return            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
        }
    }
}
