/*
 * Draws a centred company header onto a WPF DrawingContext and returns the y coordinate just below
 * it, so the caller can go on drawing the page from there. Draw walks the settings in a fixed
 * order: name, address and contact lines, registration and VAT numbers, an optional bank line,
 * then a horizontal rule. It moves y down by a fixed step after each line it actually draws, so
 * blank fields leave no gap. Every line goes through DrawCentered, which centres the text within
 * the given content width.
 */
using RetailERP.Application.Dtos.Setup;
using System.Windows;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Printing;

/// <summary>Shared centred multi-line letterhead block for invoice and statement PDFs.</summary>
internal static class CompanyLetterhead
{
    /// <summary>
    /// Returns the next free y. Example: a name, three address lines and a VAT number with no bank
    /// details add 26, 45 and 15. Another 4 puts the rule at y+90, and the method returns y+98.
    /// Setting includeBankDetails to false drops the bank line even when bank fields are set.
    /// </summary>
    public static double Draw(
        DrawingContext ctx,
        CompanySettingsDto company,
        double y,
        double marginLeft,
        double contentWidth,
        Typeface bold,
        Typeface regular,
        Brush textBrush,
        Brush mutedBrush,
        Pen rulePen,
        bool includeBankDetails = true)
    {
        // The literal fallback keeps the title from being empty when both names are blank.
        var tradingName = FirstNonEmpty(company.TradingName, company.BranchName, "COMPANY");
        DrawCentered(ctx, tradingName.ToUpperInvariant(), bold, 20, textBrush, marginLeft, y, contentWidth);
        y += 26;

        // Only the non-blank entries are drawn, each moving y down by 15. A blank telephone
        // becomes null, so its "Tel:" prefix is never printed on its own.
        foreach (var line in new[]
                 {
                     company.AddressLine1,
                     company.AddressLine2,
                     company.Area,
                     JoinCityPostal(company.City, company.Province, company.PostalCode),
                     string.IsNullOrWhiteSpace(company.Telephone) ? null : $"Tel: {company.Telephone}",
                     company.Email
                 }.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            DrawCentered(ctx, line!, regular, 11, mutedBrush, marginLeft, y, contentWidth);
            y += 15;
        }

        if (!string.IsNullOrWhiteSpace(company.CompanyRegistrationNumber))
        {
            DrawCentered(ctx, $"Reg No: {company.CompanyRegistrationNumber}", regular, 11, mutedBrush, marginLeft, y, contentWidth);
            y += 15;
        }

        if (!string.IsNullOrWhiteSpace(company.VatNumber))
        {
            DrawCentered(ctx, $"VAT No: {company.VatNumber}", regular, 11, mutedBrush, marginLeft, y, contentWidth);
            y += 15;
        }

        // Either a bank name or an account number is enough to print the block. If only one is
        // set, the other prints as an empty value after its label.
        if (includeBankDetails
            && (!string.IsNullOrWhiteSpace(company.BankName) || !string.IsNullOrWhiteSpace(company.BankAccountNumber)))
        {
            y += 4;
            var bankLine = $"BANK: {(company.BankName ?? string.Empty).Trim().ToUpperInvariant()}   ACC: {(company.BankAccountNumber ?? string.Empty).Trim()}";
            if (!string.IsNullOrWhiteSpace(company.BankReference))
            {
                bankLine += $"   REF: {company.BankReference.Trim()}";
            }

            DrawCentered(ctx, bankLine, bold, 11, textBrush, marginLeft, y, contentWidth);
            y += 16;
        }

        y += 4;
        ctx.DrawLine(rulePen, new Point(marginLeft, y), new Point(marginLeft + contentWidth, y));
        y += 8;
        return y;
    }

    /// <summary>
    /// Trims the present parts and joins them with commas. For example, a city and postal code with
    /// no province gives "city, postal". Returns null when all three are blank, so the caller's
    /// filter drops the line.
    /// </summary>
    private static string? JoinCityPostal(string? city, string? province, string? postal)
    {
        var parts = new[] { city, province, postal }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .ToArray();
        return parts.Length == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when none is found.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static void DrawCentered(
        DrawingContext ctx,
        string text,
        Typeface typeface,
        double emSize,
        Brush brush,
        double x,
        double y,
        double width)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // The text wraps within the given width for at most two lines and is cut with an ellipsis
        // beyond that. Centring is relative to x and width, not to the page, and PixelsPerDip
        // comes from the current display DPI.
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            emSize,
            brush,
            VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip)
        {
            MaxTextWidth = width,
            MaxLineCount = 2,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center
        };

        ctx.DrawText(formatted, new Point(x, y));
    }
}
