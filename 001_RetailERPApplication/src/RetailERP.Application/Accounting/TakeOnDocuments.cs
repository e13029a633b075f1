/*
 * Builds and reads the reference strings that tag opening-balance (take-on) journals for customers
 * and suppliers. A reference starts with TAKEON|CUS:{id} or TAKEON|SUP:{CODE}, then has DOC: or
 * CRN: with the normalized document number, then DT: with the date as yyyyMMdd. Reversals swap the
 * TAKEON| head for TAKEON-REV| and keep the rest. The filter methods build the leading pieces of
 * that same shape for prefix matching. DocumentId and TryParse accept either form, so a reversal
 * resolves to the same document as its original.
 */
namespace RetailERP.Application.Accounting;

public static class TakeOnDocuments
{
    public const string ReferencePrefix = "TAKEON|";

    /// <summary>
    /// Reverses a take-on journal: same party/document, not a new invoice-type journal.
    /// </summary>
    public const string ReversalPrefix = "TAKEON-REV|";

    public const string CustomerReferencePrefix = ReferencePrefix + "CUS:";
    public const string SupplierReferencePrefix = ReferencePrefix + "SUP:";
    public const string JournalNumberPrefix = "TO";
    public const int MaxDocumentNumberLength = 30;

    public const string SuspenseAccountCode = "3900";
    public const string SuspenseAccountName = "OPENING BALANCE SUSPENSE";

    public const string DisplayPrefix = "TAKE-ON ";
    public const string CreditDisplayPrefix = "TAKE-ON CR ";
    private const string InvoiceMarker = "DOC:";
    private const string CreditMarker = "CRN:";

    public static string CustomerReference(
        Guid customerId,
        string documentNumber,
        DateTime documentDate,
        bool isCredit = false) =>
        $"{CustomerReferencePrefix}{customerId:D}|{Marker(isCredit)}{NormalizeDocumentNumber(documentNumber)}|DT:{documentDate:yyyyMMdd}";

    public static string SupplierReference(
        string supplierCode,
        string documentNumber,
        DateTime documentDate,
        bool isCredit = false) =>
        $"{SupplierReferencePrefix}{supplierCode.Trim().ToUpperInvariant()}|{Marker(isCredit)}{NormalizeDocumentNumber(documentNumber)}|DT:{documentDate:yyyyMMdd}";

    private static string Marker(bool isCredit) => isCredit ? CreditMarker : InvoiceMarker;

    public static string CustomerFilter(Guid customerId) =>
        $"{CustomerReferencePrefix}{customerId:D}|";

    public static string SupplierFilter(string supplierCode) =>
        SupplierReferencePrefix + supplierCode.Trim().ToUpperInvariant() + "|";

    /// <summary>
    /// Appends the marker and number with a closing bar, so a filter for document A1 does not also
    /// match A10.
    /// </summary>
    public static string DocumentFilter(string partyFilter, string documentNumber, bool isCredit = false) =>
        partyFilter + Marker(isCredit) + NormalizeDocumentNumber(documentNumber) + "|";

    /// <summary>
    /// Bars become slashes so a number cannot add fields when TryParse splits on '|'; null counts
    /// as empty.
    /// </summary>
    public static string NormalizeDocumentNumber(string? documentNumber) =>
        (documentNumber ?? string.Empty).Trim().Replace("|", "/").ToUpperInvariant();

    /// <summary>
    /// Cuts from |DT: onward and uppercases before hashing with MD5. The date, letter case and
    /// reversal prefix therefore do not change the id, but an invoice and a credit with the same
    /// number differ through their markers.
    /// </summary>
    public static Guid DocumentId(string reference)
    {
        var original = ToOriginalReference(reference ?? string.Empty);
        var dateIndex = original.IndexOf("|DT:", StringComparison.OrdinalIgnoreCase);
        if (dateIndex >= 0)
            original = original[..dateIndex];
        var trimmed = original.ToUpperInvariant();
        var bytes = System.Security.Cryptography.MD5.HashData(
            System.Text.Encoding.UTF8.GetBytes(trimmed));
        return new Guid(bytes);
    }

    public static bool IsReversal(string? reference) =>
        reference?.StartsWith(ReversalPrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Expects an original take-on reference: it drops the first ReferencePrefix.Length characters
    /// without checking them.
    /// </summary>
    public static string ReversalReference(string originalReference) =>
        ReversalPrefix + originalReference[ReferencePrefix.Length..];

    /// <summary>
    /// Filters that do not start with TAKEON| are returned unchanged.
    /// </summary>
    public static string ToReversalFilter(string takeOnFilter) =>
        takeOnFilter.StartsWith(ReferencePrefix, StringComparison.OrdinalIgnoreCase)
            ? ReversalPrefix + takeOnFilter[ReferencePrefix.Length..]
            : takeOnFilter;

    private static string ToOriginalReference(string reference) =>
        IsReversal(reference)
            ? ReferencePrefix + reference[ReversalPrefix.Length..]
            : reference;

    public static bool TryParse(
        string? reference,
        out string partyKey,
        out string documentNumber,
        out DateTime? documentDate)
        => TryParse(reference, out partyKey, out documentNumber, out documentDate, out _);

    public static bool TryParse(
        string? reference,
        out string partyKey,
        out string documentNumber,
        out DateTime? documentDate,
        out bool isCredit)
    {
        partyKey = string.Empty;
        documentNumber = string.Empty;
        documentDate = null;
        isCredit = false;

        if (string.IsNullOrWhiteSpace(reference))
            return false;

        reference = ToOriginalReference(reference);

        if (!reference.StartsWith(ReferencePrefix, StringComparison.OrdinalIgnoreCase))
            return false;

        // TrimEntries removes spaces around each field; fewer than three fields cannot hold a
        // party and a document.
        var parts = reference.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 3)
            return false;

        var customerPart = parts[1];
        var colon = customerPart.IndexOf(':');
        if (colon < 0)
            return false;

        // The party key is everything after the first colon of the second field: the customer id
        // or the supplier code.
        partyKey = customerPart[(colon + 1)..];
        // Every field is scanned, so a later DOC: or CRN: field replaces an earlier number, and an
        // unreadable DT: value leaves the date null.
        foreach (var part in parts)
        {
            if (part.StartsWith(InvoiceMarker, StringComparison.OrdinalIgnoreCase))
                documentNumber = part[InvoiceMarker.Length..];
            else if (part.StartsWith(CreditMarker, StringComparison.OrdinalIgnoreCase))
            {
                documentNumber = part[CreditMarker.Length..];
                isCredit = true;
            }
            else if (part.StartsWith("DT:", StringComparison.OrdinalIgnoreCase) &&
                     DateTime.TryParseExact(part[3..], "yyyyMMdd",
                         System.Globalization.CultureInfo.InvariantCulture,
                         System.Globalization.DateTimeStyles.None, out var docDate))
                documentDate = docDate;
        }

        return !string.IsNullOrWhiteSpace(documentNumber);
    }

    public static string DisplayNumber(string documentNumber, bool isCredit = false) =>
        (isCredit ? CreditDisplayPrefix : DisplayPrefix) + documentNumber;

    /// <summary>
    /// Credit display numbers also begin with the TAKE-ON prefix, so both kinds match.
    /// </summary>
    public static bool IsTakeOnDisplayNumber(string? invoiceNumber) =>
        invoiceNumber?.StartsWith(DisplayPrefix, StringComparison.OrdinalIgnoreCase) == true;
}
