/*
 * Turns supplier credit terms into a day count and a due date. ParseTermsDays reads free-text
 * terms, and NormalizeDays keeps any count in the 1 to 365 range or replaces it with the 30-day
 * default. The due-date methods add that count to the invoice date unless a due date is already
 * given.
 */
using System.Globalization;

namespace RetailERP.Application.Accounting;

/// <summary>
/// Resolves supplier credit terms.
/// </summary>
public static class SupplierPaymentTerms
{
    public const int DefaultDays = 30;

    public static int NormalizeDays(int? paymentTermsDays)
    {
        if (paymentTermsDays is > 0 and <= 365)
            return paymentTermsDays.Value;
        return DefaultDays;
    }

    public static int ParseTermsDays(string? termsText, int supplierDefaultDays)
    {
        if (!string.IsNullOrWhiteSpace(termsText))
        {
            var trimmed = termsText.Trim();
            // Do not treat dates as numeric day counts (e.g. "22/04/2026" must not become 22).
            if (DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out _) ||
                DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                return DefaultDays;
            }

            // All digits are kept and joined, so "Net 60 days" gives 60; text with no digits fails
            // TryParse and drops to the supplier default.
            var digits = new string(trimmed.Where(char.IsDigit).ToArray());
            if (int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) &&
                parsed is > 0 and <= 365)
            {
                return parsed;
            }
        }

        return NormalizeDays(supplierDefaultDays);
    }

    public static DateTime ComputeDueDate(
        DateTime invoiceDate,
        DateTime? explicitDueDate,
        int paymentTermsDays)
    {
        if (explicitDueDate.HasValue)
            return explicitDueDate.Value.Date;

        var days = NormalizeDays(paymentTermsDays);
        // Only the date part is used, so a time of day on the invoice never carries into the due
        // date.
        return invoiceDate.Date.AddDays(days);
    }

    public static DateTime ResolveDueDate(
        DateTime invoiceDate,
        DateTime? storedDueDate,
        int supplierPaymentTermsDays)
    {
        if (storedDueDate.HasValue)
            return storedDueDate.Value.Date;

        return ComputeDueDate(invoiceDate, null, supplierPaymentTermsDays);
    }
}
