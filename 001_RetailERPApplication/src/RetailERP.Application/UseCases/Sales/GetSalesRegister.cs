/*
 * Builds a sales register from every sale document the repository returns. Each sale becomes a
 * Result row with a local calendar posting date and a pipe-joined description, is filtered in
 * memory by date range, customer code and invoice number, then sorted by date and invoice number.
 * Complete mode returns these detail rows, while Summary mode groups them per sales rep or per
 * customer account and collapses each group into one totals row. The reflection readers near the
 * end turn loosely typed property values into string, DateTime or decimal, yielding null when the
 * value is absent or can't be converted.
 */
using System.Globalization;
using System.Reflection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;

namespace RetailERP.Application.UseCases.Sales;

public sealed class GetSalesRegister
{
    private readonly ISalesRepository _salesRepository;

    public GetSalesRegister(ISalesRepository salesRepository)
    {
        // The repository is required at construction, so ExecuteAsync never has to check it for
        // null.
        _salesRepository = salesRepository ?? throw new ArgumentNullException(nameof(salesRepository));
    }

    /// <summary>
    /// Defaults to Complete mode; PerSalesRep is passed too but only matters in Summary mode.
    /// </summary>
    public async Task<IReadOnlyList<Result>> ExecuteAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        string? customerCode,
        string? invoiceNumber,
        CancellationToken cancellationToken)
    {
        return await ExecuteAsync(
            fromUtc,
            toUtc,
            customerCode,
            invoiceNumber,
            ReportMode.Complete,
            SummaryMode.PerSalesRep,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Result>> ExecuteAsync(
        DateTime? fromUtc,
        DateTime? toUtc,
        string? customerCode,
        string? invoiceNumber,
        ReportMode reportMode,
        SummaryMode summaryMode,
        CancellationToken cancellationToken)
    {
        // The full document set is loaded and all filtering happens in memory, so cost grows with
        // the total number of sales, not the filtered result.
        var sales = await _salesRepository.GetSalesRegisterDocumentsAsync(cancellationToken).ConfigureAwait(false);

        // Mapping runs before the filters so the date filter sees the converted local date rather
        // than the raw UTC timestamp.
        var detailRows = sales
            .Select(MapSale)
            .Where(r => MatchesDateRange(r, fromUtc, toUtc))
            .Where(r => MatchesCustomerCode(r, customerCode))
            .Where(r => MatchesInvoiceNumber(r, invoiceNumber))
            .OrderBy(r => r.PostedDate)
            .ThenBy(r => r.InvoiceNumber)
            .ToList();

        if (reportMode == ReportMode.Summary)
        {
            return BuildSummary(detailRows, summaryMode);
        }

        // MapSale already set these values; a blank description is rebuilt from the row, which
        // would then lack the credit-note prefix MapSale adds.
        foreach (var row in detailRows)
        {
            row.ReportKey = row.InvoiceNumber;
            row.ReportDescription = string.IsNullOrWhiteSpace(row.ReportDescription) ? BuildDetailDescription(row) : row.ReportDescription;
            row.IsSummaryRow = false;
        }

        return detailRows;
    }

    private static IReadOnlyList<Result> BuildSummary(IReadOnlyList<Result> detailRows, SummaryMode summaryMode)
    {
        // Key is the code, or the name when the code is blank, trimmed and upper-cased, so " r01 "
        // and "R01" share a group; rows with both blank fall into one empty-key group.
        IEnumerable<IGrouping<string, Result>> groups = summaryMode == SummaryMode.PerAccount
            ? detailRows.GroupBy(r => NormalizeKey(!string.IsNullOrWhiteSpace(r.CustomerCode) ? r.CustomerCode : r.CustomerName))
            : detailRows.GroupBy(r => NormalizeKey(!string.IsNullOrWhiteSpace(r.RepCode) ? r.RepCode : r.RepName));

        // Case-insensitive ordering puts the empty-key (unassigned) group first.
        return groups
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // The earliest row, by date then invoice number, supplies the identity fields and
                // date, so a code seen with different names shows only that row's name.
                var first = g.OrderBy(x => x.PostedDate).ThenBy(x => x.InvoiceNumber).First();
                // Decimal sums throw OverflowException rather than wrapping if a group total
                // exceeds the decimal range.
                var subtotal = g.Sum(x => x.Subtotal);
                var vat = g.Sum(x => x.Vat);
                var total = g.Sum(x => x.Total);

                string reportKey;
                string reportDescription;

                if (summaryMode == SummaryMode.PerAccount)
                {
                    // The display key keeps the first row's original casing, unlike the
                    // upper-cased grouping key.
                    reportKey = NormalizeDisplay(!string.IsNullOrWhiteSpace(first.CustomerCode) ? first.CustomerCode : first.CustomerName, "UNASSIGNED ACCOUNT");
                    reportDescription = BuildAccountSummaryDescription(first);
                }
                else
                {
                    reportKey = NormalizeDisplay(!string.IsNullOrWhiteSpace(first.RepCode) ? first.RepCode : first.RepName, "UNASSIGNED REP");
                    reportDescription = BuildRepSummaryDescription(first);
                }

                // Summary rows blank the invoice number and reference because they stand for many
                // invoices.
                return new Result
                {
                    PostedDate = first.PostedDate,
                    InvoiceNumber = string.Empty,
                    CustomerCode = first.CustomerCode,
                    CustomerName = first.CustomerName,
                    Reference = string.Empty,
                    RepCode = first.RepCode,
                    RepName = first.RepName,
                    Subtotal = subtotal,
                    Vat = vat,
                    Total = total,
                    ReportKey = reportKey,
                    ReportDescription = reportDescription,
                    IsSummaryRow = true
                };
            })
            .ToList();
    }

    private static Result MapSale(SaleDto sale)
    {
        var postedDate = ToLocalReportDate(sale.SaleUtc);

        // Only the description carries the credit-note prefix; the Reference field keeps the raw
        // value.
        var reportDescription = BuildDetailDescription(
            postedDate,
            sale.SaleNumber,
            sale.CustomerCode,
            sale.CustomerName,
            sale.RepCode,
            sale.RepName,
            IsCreditNoteSale(sale) ? PrefixedReference("Credit note", sale.Reference) : sale.Reference);

        return new Result
        {
            PostedDate = postedDate,
            InvoiceNumber = sale.SaleNumber,
            CustomerCode = sale.CustomerCode,
            CustomerName = sale.CustomerName,
            Reference = sale.Reference,
            RepCode = sale.RepCode,
            RepName = sale.RepName,
            Subtotal = sale.Subtotal,
            Vat = sale.TaxTotal,
            Total = sale.GrandTotal,
            ReportKey = sale.SaleNumber,
            ReportDescription = reportDescription,
            IsSummaryRow = false
        };
    }

    /// <summary>
    /// A sale counts as a credit note when its status is "CreditNote" or its number starts with
    /// "CN-", both ignoring case.
    /// </summary>
    private static bool IsCreditNoteSale(SaleDto sale)
        => string.Equals(sale.Status, "CreditNote", StringComparison.OrdinalIgnoreCase)
           || (!string.IsNullOrWhiteSpace(sale.SaleNumber) && sale.SaleNumber.StartsWith("CN-", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For example, prefix "Credit note" and reference " RMA 12 " give "Credit note — RMA 12"; a
    /// blank reference gives just the prefix.
    /// </summary>
    private static string PrefixedReference(string prefix, string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return prefix;
        }

        return $"{prefix} — {reference.Trim()}";
    }

    private static DateTime ToLocalReportDate(DateTime value)
    {
        // Returning MinValue directly keeps the sentinel exact, which BuildDetailDescription
        // checks to leave the date out.
        if (value == default)
        {
            return DateTime.MinValue;
        }

        // Unspecified values are assumed to be UTC and Local values are converted, so every input
        // is normalised to UTC first.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        // Uses the server's time zone: 23:30 UTC on a UTC+2 host becomes 01:30, so the row lands
        // on the next calendar day.
        return utc.ToLocalTime().Date;
    }

    /// <summary>
    /// Both bounds are inclusive and only their Date parts are used, compared as given against the
    /// local report date with no time-zone conversion.
    /// </summary>
    private static bool MatchesDateRange(Result row, DateTime? fromUtc, DateTime? toUtc)
    {
        var sd = row.PostedDate.Date;

        if (fromUtc.HasValue && sd < fromUtc.Value.Date)
        {
            return false;
        }

        if (toUtc.HasValue && sd > toUtc.Value.Date)
        {
            return false;
        }

        return true;
    }

    private static bool MatchesCustomerCode(Result row, string? customerCode)
    {
        if (string.IsNullOrWhiteSpace(customerCode))
        {
            return true;
        }

        // The filter value is trimmed but the row value is not, so a stored code with stray spaces
        // won't match.
        return string.Equals(row.CustomerCode, customerCode.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesInvoiceNumber(Result row, string? invoiceNumber)
    {
        if (string.IsNullOrWhiteSpace(invoiceNumber))
        {
            return true;
        }

        return string.Equals(row.InvoiceNumber, invoiceNumber.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildDetailDescription(Result row)
        => BuildDetailDescription(row.PostedDate, row.InvoiceNumber, row.CustomerCode, row.CustomerName, row.RepCode, row.RepName, row.Reference);

    /// <summary>
    /// Parts come in fixed order (date, invoice, customer, rep, reference) and blank ones are
    /// dropped, e.g. "INV-9 | C01 - Main Store | R1" when date and reference are missing.
    /// </summary>
    private static string BuildDetailDescription(
        DateTime postedDate,
        string invoiceNumber,
        string customerCode,
        string customerName,
        string repCode,
        string repName,
        string reference)
    {
        // The date uses invariant dd/MM/yyyy so the text doesn't change with the server culture.
        var datePart = postedDate == DateTime.MinValue
            ? string.Empty
            : postedDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        var customerPart = string.Empty;
        // Code and name are joined with " - " when both exist; otherwise whichever one is present
        // is used alone.
        if (!string.IsNullOrWhiteSpace(customerCode) && !string.IsNullOrWhiteSpace(customerName))
        {
            customerPart = $"{customerCode.Trim()} - {customerName.Trim()}";
        }
        else if (!string.IsNullOrWhiteSpace(customerCode))
        {
            customerPart = customerCode.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(customerName))
        {
            customerPart = customerName.Trim();
        }

        var repPart = string.Empty;
        if (!string.IsNullOrWhiteSpace(repCode) && !string.IsNullOrWhiteSpace(repName))
        {
            repPart = $"{repCode.Trim()} - {repName.Trim()}";
        }
        else if (!string.IsNullOrWhiteSpace(repCode))
        {
            repPart = repCode.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(repName))
        {
            repPart = repName.Trim();
        }

        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(datePart))
        {
            parts.Add(datePart);
        }

        if (!string.IsNullOrWhiteSpace(invoiceNumber))
        {
            parts.Add(invoiceNumber.Trim());
        }

        if (!string.IsNullOrWhiteSpace(customerPart))
        {
            parts.Add(customerPart);
        }

        if (!string.IsNullOrWhiteSpace(repPart))
        {
            parts.Add(repPart);
        }

        if (!string.IsNullOrWhiteSpace(reference))
        {
            parts.Add(reference.Trim());
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Uses the same code/name fallback as the grouping key, so its fallback text applies only to
    /// the unassigned group.
    /// </summary>
    private static string BuildRepSummaryDescription(Result row)
    {
        if (!string.IsNullOrWhiteSpace(row.RepCode) && !string.IsNullOrWhiteSpace(row.RepName))
        {
            return $"{row.RepCode.Trim()} - {row.RepName.Trim()}";
        }

        if (!string.IsNullOrWhiteSpace(row.RepCode))
        {
            return row.RepCode.Trim();
        }

        if (!string.IsNullOrWhiteSpace(row.RepName))
        {
            return row.RepName.Trim();
        }

        return "UNASSIGNED REP";
    }

    private static string BuildAccountSummaryDescription(Result row)
    {
        if (!string.IsNullOrWhiteSpace(row.CustomerCode) && !string.IsNullOrWhiteSpace(row.CustomerName))
        {
            return $"{row.CustomerCode.Trim()} - {row.CustomerName.Trim()}";
        }

        if (!string.IsNullOrWhiteSpace(row.CustomerCode))
        {
            return row.CustomerCode.Trim();
        }

        if (!string.IsNullOrWhiteSpace(row.CustomerName))
        {
            return row.CustomerName.Trim();
        }

        return "UNASSIGNED ACCOUNT";
    }

    /// <summary>
    /// Blank values map to an empty string so rows with no code and no name still group together.
    /// </summary>
    private static string NormalizeKey(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();

    private static string NormalizeDisplay(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// Any non-null value is converted through ToString; blank text becomes null so callers can
    /// tell it apart from a real value.
    /// </summary>
    private static string? ReadString(object instance, string propertyName)
    {
        var value = ReadProperty(instance, propertyName);
        if (value is null)
        {
            return null;
        }

        var text = value.ToString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static DateTime? ReadDateTime(object instance, string propertyName)
    {
        var value = ReadProperty(instance, propertyName);
        if (value is null)
        {
            return null;
        }

        if (value is DateTime dt)
        {
            return dt;
        }

        // Strings are parsed with the invariant culture and treated as UTC, so the result has Kind
        // Utc; unparseable text and other types give null.
        if (value is string s && DateTime.TryParse(
                s,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return parsed;
        }

        return null;
    }

    private static decimal? ReadDecimal(object instance, string propertyName)
    {
        var value = ReadProperty(instance, propertyName);
        if (value is null)
        {
            return null;
        }

        if (value is decimal d)
        {
            return d;
        }

        // Convert.ToDecimal throws OverflowException for a double or float outside the decimal
        // range or for NaN.
        if (value is double dbl)
        {
            return Convert.ToDecimal(dbl, CultureInfo.InvariantCulture);
        }

        if (value is float flt)
        {
            return Convert.ToDecimal(flt, CultureInfo.InvariantCulture);
        }

        if (value is int i)
        {
            return i;
        }

        if (value is long l)
        {
            return l;
        }

        // NumberStyles.Any accepts a sign, thousands separators, a decimal point and surrounding
        // spaces; any other type gives null.
        if (value is string s && decimal.TryParse(
                s,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            return parsed;
        }

        return null;
    }

    private static object? ReadProperty(object instance, string propertyName)
    {
        // The lookup ignores case and covers only public instance properties; a missing name gives
        // null, and names differing only in case throw AmbiguousMatchException.
        var property = instance.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        return property?.GetValue(instance);
    }

    /// <summary>
    /// Holds both detail and summary rows; IsSummaryRow tells them apart, and ReportKey holds an
    /// invoice number or a rep or account label.
    /// </summary>
    public sealed class Result
    {
        public DateTime PostedDate { get; set; }
        public string InvoiceNumber { get; set; } = string.Empty;
        public string CustomerCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string RepCode { get; set; } = string.Empty;
        public string RepName { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public bool IsSummaryRow { get; set; }
        public string ReportKey { get; set; } = string.Empty;
        public string ReportDescription { get; set; } = string.Empty;
    }

    public enum ReportMode
    {
        Complete = 0,
        Summary = 1
    }

    public enum SummaryMode
    {
        PerSalesRep = 0,
        PerAccount = 1
    }
}
