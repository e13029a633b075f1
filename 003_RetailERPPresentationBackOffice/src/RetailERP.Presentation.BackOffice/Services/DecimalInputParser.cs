using System.Globalization;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Reads an amount typed in a form: "2500.00" the same on any locale, "12,50" as the user's decimal comma,
/// and "1,234.50" with its group separator. Blank or unreadable text gives null.
/// </summary>
public static class DecimalInputParser
{
    public static decimal? Parse(string? text, NumberStyles styles = NumberStyles.Number)
    {
        var raw = (text ?? string.Empty).Trim();
        if (raw.Length == 0)
            return null;

        // Thousands are disallowed here, so "12,50" fails this invariant pass instead of being
        // read as 1250.
        if (decimal.TryParse(raw, styles & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
            return value;

        if (decimal.TryParse(raw, styles, CultureInfo.CurrentCulture, out value))
            return value;

        // This last pass catches "1,234.50" on a culture whose decimal separator is a comma.
        return decimal.TryParse(raw, styles, CultureInfo.InvariantCulture, out value) ? value : null;
    }
}
