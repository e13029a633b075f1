/*
 * Turns a Capitec Business Account statement PDF into bank statement import lines. Execute checks
 * the bytes, extracts page text with PdfPig and requires "Transaction History" before calling
 * ParseTransactions; those early failures return no lines and one error message. ParseTransactions
 * strips page header text, collapses whitespace, then splits the text at every dd/MM/yyyy date, so
 * the text up to the next date is one transaction block. In each block the last money token is the
 * running balance and is ignored; the remaining tokens give the amount and an optional fee. A fee
 * becomes its own "FEE" line, numbered right after its transaction.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RetailERP.Application.Dtos.Accounting;
using UglyToad.PdfPig;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Parses Capitec Business Account statement PDFs (programmatic text extract).
/// Amounts keep their statement sign; bank fees → separate FEE lines.
/// </summary>
public sealed class ParseCapitecBankStatementPdf
{
    private static readonly Regex StatementDate = new(
        @"\d{2}/\d{2}/\d{4}",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches two-decimal amounts with an optional minus and space-separated thousands, such as
    /// "-1 234.56" or "12.00"; the lookbehind stops a match from starting inside a longer digit
    /// run.
    /// </summary>
    private static readonly Regex MoneyToken = new(
        @"-?(?<!\d)(?:\d{1,3}(?: \d{3})+|\d+)\.\d{2}",
        RegexOptions.Compiled);

    /// <summary>
    /// Lazily removes repeated page header text from "24hr Business Banking" up to, but not
    /// including, the column header row or the first date directly followed by a letter.
    /// </summary>
    private static readonly Regex HeaderChrome = new(
        @"24hr Business Banking.*?(?=DateDescriptionCategoryMoney InMoney OutFee\*Balance|\d{2}/\d{2}/\d{4}[A-Za-z])",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// Multiline makes "$" end the VAT footnote at its own line end, so this must run before
    /// whitespace is collapsed; afterwards it would strip everything to the end of the text.
    /// </summary>
    private static readonly Regex TableHeader = new(
        @"Transaction History|DateDescriptionCategoryMoney InMoney OutFee\*Balance|\*\s*Includes VAT.*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    public BankStatementCsvParseResultDto Execute(byte[] pdfBytes)
    {
        if (pdfBytes is null || pdfBytes.Length == 0)
        {
            return new BankStatementCsvParseResultDto([], ["The selected PDF is empty."], true,
                "CAPITEC_PDF", "Capitec PDF");
        }

        string text;
        try
        {
            text = ExtractText(pdfBytes);
        }
        catch (Exception ex)
        {
            return new BankStatementCsvParseResultDto([], [$"Could not read PDF: {ex.Message}"], true,
                "CAPITEC_PDF", "Capitec PDF");
        }

        if (string.IsNullOrWhiteSpace(text) ||
            text.IndexOf("Transaction History", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return new BankStatementCsvParseResultDto([], ["This does not look like a Capitec Business Account statement PDF (Transaction History not found)."], true,
                "CAPITEC_PDF", "Capitec PDF");
        }

        var lines = ParseTransactions(text);
        var errors = new List<string>();
        if (lines.Count == 0)
        {
            errors.Add("No transaction lines could be parsed from the PDF.");
        }

        // The failure flag is true exactly when no lines were parsed.
        return new BankStatementCsvParseResultDto(lines, errors, errors.Count > 0 && lines.Count == 0,
            "CAPITEC_PDF", "Capitec PDF");
    }

    private static string ExtractText(byte[] pdfBytes)
    {
        using var document = PdfDocument.Open(pdfBytes);
        var sb = new StringBuilder();
        foreach (var page in document.GetPages())
        {
            sb.AppendLine(page.Text);
            // The extra blank line keeps the last word of one page from joining the first word of
            // the next.
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static List<BankStatementImportLineDto> ParseTransactions(string text)
    {
        var start = text.IndexOf("Transaction History", StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return [];
        }

        var body = text[start..];
        body = HeaderChrome.Replace(body, " ");
        body = TableHeader.Replace(body, " ");
        body = Regex.Replace(body, @"\s+", " ").Trim();

        var dateMatches = StatementDate.Matches(body);
        var results = new List<BankStatementImportLineDto>();
        var sequence = 0;

        for (var i = 0; i < dateMatches.Count; i++)
        {
            var dateMatch = dateMatches[i];
            if (!TryParseDate(dateMatch.Value, out var date))
            {
                continue;
            }

            var blockStart = dateMatch.Index + dateMatch.Length;
            // A block runs to the next date match, so a date written inside a description would
            // split that transaction.
            var blockEnd = i + 1 < dateMatches.Count ? dateMatches[i + 1].Index : body.Length;
            if (blockEnd <= blockStart)
            {
                continue;
            }

            var block = body[blockStart..blockEnd].Trim();
            if (!LooksLikeTransactionBlock(block))
            {
                continue;
            }

            var moneyMatches = MoneyToken.Matches(block).Cast<Match>().ToList();
            // At least an amount and a balance are needed.
            if (moneyMatches.Count < 2)
            {
                continue;
            }

            // Drops the final token, the balance.
            var valueMatches = moneyMatches.Take(moneyMatches.Count - 1).ToList();
            decimal amount;
            decimal fee = 0m;
            if (valueMatches.Count == 1)
            {
                amount = ParseMoney(valueMatches[0].Value);
            }
            else
            {
                var secondLast = ParseMoney(valueMatches[^2].Value);
                var last = ParseMoney(valueMatches[^1].Value);
                // Example: "-500.00 -2.50 1 000.00" leaves -500.00 and -2.50; the last is negative
                // and smaller, so the amount is -500.00 and the fee is -2.50.
                if (last <= 0m && Math.Abs(secondLast) > Math.Abs(last))
                {
                    amount = secondLast;
                    fee = last;
                }
                else
                {
                    amount = last;
                    // Otherwise the last value is the amount, and the last earlier negative value
                    // of at most 10 in size becomes the fee; for "-1.00 200.00" the amount is
                    // 200.00 and the fee is -1.00.
                    foreach (var match in valueMatches.Take(valueMatches.Count - 1))
                    {
                        var value = ParseMoney(match.Value);
                        if (Math.Abs(value) <= 10m && value < 0m)
                        {
                            fee = value;
                        }
                    }
                }
            }

            var firstMoney = valueMatches[0];
            // The description is the text before the first value token.
            var description = block[..firstMoney.Index].Trim();
            description = CleanupDescription(description);
            if (string.IsNullOrWhiteSpace(description) || description.Length < 3)
            {
                continue;
            }

            sequence++;
            results.Add(new BankStatementImportLineDto(date, description, amount, null, sequence));

            if (fee != 0m)
            {
                sequence++;
                results.Add(new BankStatementImportLineDto(
                    date,
                    $"BANK FEE - {Truncate(description, 80)}",
                    fee,
                    "FEE",
                    sequence));
            }
        }

        return results;
    }

    private static bool LooksLikeTransactionBlock(string block)
    {
        if (string.IsNullOrWhiteSpace(block))
        {
            return false;
        }

        // Blocks starting with these footer or document markers are not transactions.
        if (block.StartsWith("008", StringComparison.OrdinalIgnoreCase) ||
            block.StartsWith("Page ", StringComparison.OrdinalIgnoreCase) ||
            block.StartsWith("Unique Document", StringComparison.OrdinalIgnoreCase) ||
            block.StartsWith("V2.0", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A block must start with a letter, which drops blocks that begin with digits or symbols.
        return char.IsLetter(block.SkipWhile(char.IsWhiteSpace).FirstOrDefault());
    }

    private static string CleanupDescription(string description)
    {
        // Removes one trailing category name; the regex is anchored at the end and applied once.
        description = Regex.Replace(
            description,
            @"(Card Machine Sales|Digital Payments|Payments? Received|Loans|Fees|Cellphone|Funeral Cover|Vehicle Insurance|Carousel)\s*$",
            string.Empty,
            RegexOptions.IgnoreCase).Trim();

        return description.Trim();
    }

    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..(max - 1)] + "…";

    private static decimal ParseMoney(string token)
        => decimal.Parse(token.Replace(" ", string.Empty, StringComparison.Ordinal), NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts padded and unpadded day and month, although StatementDate only yields the two-digit
    /// form.
    /// </summary>
    private static bool TryParseDate(string text, out DateTime date)
        => DateTime.TryParseExact(
            text.Trim(),
            ["dd/MM/yyyy", "d/M/yyyy"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
}
