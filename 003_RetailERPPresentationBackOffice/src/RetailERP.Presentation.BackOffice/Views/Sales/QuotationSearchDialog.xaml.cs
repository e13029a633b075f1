/*
 * Collects quotation search criteria from five text boxes. Search trims each value, parses the
 * date text, stores the results in the read-only properties and closes with DialogResult true;
 * Cancel closes with false. Callers should read the properties only after a true result, since
 * until Search runs they keep their defaults: empty strings and a null date.
 */
using System;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class QuotationSearchDialog : Window
{
    public string QuotationNumber { get; private set; } = string.Empty;
    public DateTime? QuotationDate { get; private set; }
    public string DebtorName { get; private set; } = string.Empty;
    public string SalesRep { get; private set; } = string.Empty;
    public string PostalAddress { get; private set; } = string.Empty;

    public QuotationSearchDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => txtQuotationNumber.Focus();
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        QuotationNumber = (txtQuotationNumber.Text ?? string.Empty).Trim();
        DebtorName = (txtDebtorName.Text ?? string.Empty).Trim();
        SalesRep = (txtSalesRep.Text ?? string.Empty).Trim();
        PostalAddress = (txtPostalAddress.Text ?? string.Empty).Trim();
        // Date text that fails both parse attempts becomes null rather than blocking the search,
        // so the date filter is silently dropped.
        QuotationDate = ParseDateOrNull(
            (txtQuotationDate.Text ?? string.Empty).Trim());
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The exact yyyy-MM-dd form with the invariant culture is tried first, so that form reads the
    /// same on any machine. Other forms are parsed using the user's current culture. Blank input
    /// returns null.
    /// </summary>
    private static DateTime? ParseDateOrNull(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        if (DateTime.TryParseExact(
                raw, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var parsed))
        {
            // Only the date part is kept, so the result is always midnight.
            return parsed.Date;
        }
        // In this fallback, day and month order follow the current culture's settings.
        if (DateTime.TryParse(
                raw, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var parsedAlt))
        {
            return parsedAlt.Date;
        }
        return null;
    }
}
