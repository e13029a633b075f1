/*
 * Sorts bank statement lines and GL bank-account journal lines into six named buckets by keyword
 * matching, then totals each side per bucket over an inclusive date range and flags buckets whose
 * totals differ by a cent or more. Execute filters all three inputs by date, classifies statement
 * lines with ClassifyStatement and GL lines with ClassifyGl, and builds one row per bucket in a
 * fixed order plus an informational cash row. ClassifyGl prefers a "METHOD:" tag in the reference
 * and falls back to "VIA ..." phrases in the description. Both classifiers share IsFeeText, so fee
 * wording lands in the same bucket on either side. The class holds no state.
 */
namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// Groups bank statement lines and GL bank lines into posting buckets so both sides
/// can tie before Bank Reconciliation Match.
/// </summary>
public static class BuildPaymentTieOutReport
{
    /// <summary>
    /// These labels are both the displayed bucket names and the keys that Execute compares against
    /// classifier output, so changing one changes matching and display together.
    /// </summary>
    public const string BucketCardIn = "Card in";
    public const string BucketEftIn = "EFT / transfers in";
    public const string BucketPaymentsOut = "Payments out";
    public const string BucketFees = "Bank fees";
    public const string BucketOtherIn = "Other in";
    public const string BucketOtherOut = "Other out";
    /// <summary>
    /// No classifier returns this label, so it only appears on the separate cash row.
    /// </summary>
    public const string BucketCashSide = "Cash (1100) — not on bank statement";

    public static Result Execute(
        DateTime fromDate,
        DateTime toDate,
        string bankAccountName,
        string glAccountCode,
        IEnumerable<StatementLineInput> statementLines,
        IEnumerable<JournalLineInput> bankGlLines,
        IEnumerable<JournalLineInput> cashGlLines)
    {
        // Times are dropped here and every filter compares on .Date, so lines at any time on
        // toDate are included; a reversed range is swapped rather than producing an empty report.
        fromDate = fromDate.Date;
        toDate = toDate.Date;
        if (fromDate > toDate)
            (fromDate, toDate) = (toDate, fromDate);

        // The bucket is decided once per line here, and the signed amount is kept for summing.
        var stmtClassified = statementLines
            .Where(x => x.StatementDate.Date >= fromDate && x.StatementDate.Date <= toDate)
            .Select(x => (Bucket: ClassifyStatement(x.Description, x.Reference, x.Amount), x.Amount))
            .ToList();

        var glClassified = bankGlLines
            .Where(x => x.EntryDate.Date >= fromDate && x.EntryDate.Date <= toDate)
            .Select(x => (Bucket: ClassifyGl(x.Reference, x.Description, x.Amount), x.Amount))
            .ToList();

        // Cash lines are never classified; they are only counted and summed for the cash row.
        var cashGl = cashGlLines
            .Where(x => x.EntryDate.Date >= fromDate && x.EntryDate.Date <= toDate)
            .ToList();

        // This array fixes the row order of the report and leaves out the cash label.
        var ordered = new[]
        {
            BucketCardIn, BucketEftIn, BucketPaymentsOut, BucketFees, BucketOtherIn, BucketOtherOut
        };

        var rows = new List<BucketRow>(ordered.Length);
        foreach (var bucket in ordered)
        {
            var stmt = stmtClassified.Where(x => x.Bucket == bucket).ToList();
            var gl = glClassified.Where(x => x.Bucket == bucket).ToList();
            var stmtTotal = stmt.Sum(x => x.Amount);
            var glTotal = gl.Sum(x => x.Amount);
            // Variance is statement minus GL. For example, statement 1,000.00 and GL 999.995 gives
            // 0.005, which is OK, while a difference of exactly 0.01 gives Check.
            var variance = stmtTotal - glTotal;
            var ok = Math.Abs(variance) < 0.01m;
            rows.Add(new BucketRow(
                bucket,
                stmtTotal,
                stmt.Count,
                glTotal,
                gl.Count,
                variance,
                ok ? "OK" : "Check",
                HintFor(bucket, ok, variance)));
        }

        // The cash row carries zero statement figures, zero variance and status "Info", so it
        // never adds to the attention count below.
        var cashTotal = cashGl.Sum(x => x.Amount);
        rows.Add(new BucketRow(
            BucketCashSide,
            0m,
            0,
            cashTotal,
            cashGl.Count,
            0m,
            "Info",
            "Cash belongs on 1100 / the till — do not force it into bank recon."));

        // These grand totals cover only the classified bank-side lines, so each one equals the sum
        // of the six bucket rows on that side and excludes cash.
        var stmtGrand = stmtClassified.Sum(x => x.Amount);
        var glGrand = glClassified.Sum(x => x.Amount);
        // Only rows marked "Check" count, so the cash "Info" row cannot change the note.
        var attention = rows.Count(x => x.Status == "Check");
        var note = attention == 0
            ? "Bucket totals agree within R0.01. Proceed to Bank Reconciliation Match."
            : $"{attention} bucket(s) need attention. Fix posting (method, fee, overpayment slice), then re-run before Match.";

        return new Result(
            fromDate,
            toDate,
            bankAccountName,
            glAccountCode,
            rows,
            stmtGrand,
            glGrand,
            cashTotal,
            cashGl.Count,
            note);
    }

    /// <summary>Classify one bank statement line into a tie-out bucket.</summary>
    public static string ClassifyStatement(string? description, string? reference, decimal amount)
    {
        // Description and reference are joined with a space so their words cannot fuse into a
        // keyword, and they are uppercased so the ordinal Contains checks ignore case.
        var text = ((description ?? string.Empty) + " " + (reference ?? string.Empty)).ToUpperInvariant();

        // Fees are tested first, so text like "EXTERNAL PAYMENT FEE" goes to Bank fees rather than
        // Payments out. A reference of exactly "FEE" in any case also counts.
        if (IsFeeText(text) || string.Equals(reference, "FEE", StringComparison.OrdinalIgnoreCase))
            return BucketFees;

        // Card settlement text is checked before the sign, so a card-machine line goes to Card in
        // whether it is positive or negative.
        if (text.Contains("CARD MACHINE", StringComparison.Ordinal)
            || text.Contains("POSSETTLE", StringComparison.Ordinal))
            return BucketCardIn;

        // Debits that match none of these payment phrases fall to Other out. As a result,
        // statement Payments out lines are always negative.
        if (amount < 0)
        {
            if (text.Contains("DEBIT ORDER", StringComparison.Ordinal)
                || text.Contains("EXTERNAL PAYMENT", StringComparison.Ordinal)
                || text.Contains("IMMEDIATE PAYMENT", StringComparison.Ordinal)
                || text.Contains("DIGITAL PAYMENT", StringComparison.Ordinal)
                || text.Contains("STOP ORDER", StringComparison.Ordinal))
                return BucketPaymentsOut;
            return BucketOtherOut;
        }

        // Credits
        if (text.Contains("PAYMENT RECEIVED", StringComparison.Ordinal)
            || text.Contains("PAYSHAP", StringComparison.Ordinal)
            || text.Contains("IMMEDIATE PAYMENT RECEIVED", StringComparison.Ordinal)
            || text.Contains("IMMEDIATE EXTERNAL PAYMENT RECEIVED", StringComparison.Ordinal))
            return BucketEftIn;

        // Credits mentioning LOAN are grouped with EFT receipts.
        if (text.Contains("LOAN", StringComparison.Ordinal))
            return BucketEftIn;

        // Negative amounts have already returned, so this yields Other in for every remaining
        // line, zero included.
        return amount >= 0 ? BucketOtherIn : BucketOtherOut;
    }

    /// <summary>Classify one GL bank-side line into a tie-out bucket.</summary>
    public static string ClassifyGl(string? reference, string? description, decimal amount)
    {
        // GL lines are tested in this order: fee wording, then payment method, then sign with
        // keyword fallbacks.
        var refUp = (reference ?? string.Empty).ToUpperInvariant();
        var descUp = (description ?? string.Empty).ToUpperInvariant();
        var combined = refUp + " " + descUp;

        if (IsFeeText(combined))
            return BucketFees;

        // A METHOD tag in the reference wins over a VIA phrase in the description.
        var method = ExtractMethod(refUp) ?? ExtractMethodFromVia(descUp);

        // Card method is split by sign: negative goes to Payments out, zero or positive to Card
        // in.
        if (method == "CARD" || descUp.Contains("VIA CARD", StringComparison.Ordinal))
            return amount < 0 ? BucketPaymentsOut : BucketCardIn;

        // Cash-method lines posted to the bank account go to the Other buckets, not to the cash
        // row.
        if (method == "CASH" || descUp.Contains("VIA CASH", StringComparison.Ordinal))
            return amount < 0 ? BucketOtherOut : BucketOtherIn;

        if (method == "BANK" || descUp.Contains("VIA BANK", StringComparison.Ordinal))
        {
            // A positive BANK line still counts as Payments out when it carries a "SUP:" reference
            // or "SUPPLIER PAYMENT" text.
            if (amount < 0 || refUp.Contains("SUP:", StringComparison.Ordinal)
                || descUp.Contains("SUPPLIER PAYMENT", StringComparison.Ordinal))
                return BucketPaymentsOut;
            return BucketEftIn;
        }

        // Untagged debits count as payments when supplier or payment wording appears; otherwise
        // they go to Other out.
        if (amount < 0)
        {
            if (descUp.Contains("SUPPLIER", StringComparison.Ordinal)
                || descUp.Contains("PAYMENT", StringComparison.Ordinal)
                || refUp.Contains("SUP:", StringComparison.Ordinal))
                return BucketPaymentsOut;
            return BucketOtherOut;
        }

        // Untagged credits count as EFT in only with customer-receipt markers.
        if (descUp.Contains("CUSTOMER RECEIPT", StringComparison.Ordinal)
            || refUp.Contains("CUS:", StringComparison.Ordinal)
            || descUp.Contains("RECEIVED FROM", StringComparison.Ordinal))
            return BucketEftIn;

        return BucketOtherIn;
    }

    /// <summary>
    /// Reads the value after "METHOD:" up to the next '|' or the end of the string, then maps it by
    /// prefix. For example, "INV:7|METHOD: EFT TRANSFER|X" yields "EFT TRANSFER", which maps to
    /// "BANK". Unmapped values are returned unchanged and match no method branch in ClassifyGl. An
    /// empty value returns null so the caller falls back to the VIA phrases.
    /// </summary>
    private static string? ExtractMethod(string referenceUpper)
    {
        const string marker = "METHOD:";
        var idx = referenceUpper.IndexOf(marker, StringComparison.Ordinal);
        if (idx < 0)
            return null;

        var start = idx + marker.Length;
        var end = referenceUpper.IndexOf('|', start);
        var raw = (end < 0 ? referenceUpper[start..] : referenceUpper[start..end]).Trim();
        if (raw.Length == 0)
            return null;

        if (raw.StartsWith("CARD", StringComparison.Ordinal)) return "CARD";
        if (raw.StartsWith("CASH", StringComparison.Ordinal)) return "CASH";
        if (raw.StartsWith("BANK", StringComparison.Ordinal)
            || raw.StartsWith("EFT", StringComparison.Ordinal)
            || raw.StartsWith("CHEQUE", StringComparison.Ordinal))
            return "BANK";
        return raw;
    }

    /// <summary>
    /// Expects text that is already uppercased, as ClassifyGl passes it.
    /// </summary>
    private static string? ExtractMethodFromVia(string descriptionUpper)
    {
        if (descriptionUpper.Contains("VIA CARD", StringComparison.Ordinal)) return "CARD";
        if (descriptionUpper.Contains("VIA CASH", StringComparison.Ordinal)) return "CASH";
        if (descriptionUpper.Contains("VIA BANK", StringComparison.Ordinal)) return "BANK";
        return null;
    }

    /// <summary>
    /// Callers must pass uppercased text, because matching is ordinal and case-sensitive.
    /// </summary>
    private static bool IsFeeText(string textUpper) =>
        textUpper.Contains("BANK FEE", StringComparison.Ordinal)
        || textUpper.Contains("BANK CHARGE", StringComparison.Ordinal)
        || textUpper.Contains("SERVICE FEE", StringComparison.Ordinal)
        || textUpper.Contains("NOTIFICATION FEE", StringComparison.Ordinal)
        || textUpper.Contains("MONTHLY ACCOUNT ADMIN", StringComparison.Ordinal)
        || textUpper.Contains("EXTERNAL PAYMENT FEE", StringComparison.Ordinal)
        || textUpper.Contains("IMMEDIATE PAYMENT FEE", StringComparison.Ordinal);

    /// <summary>
    /// The sign of the variance chooses the wording and the absolute amount fills it in. Fees and
    /// the Other buckets show the signed variance instead. Because statement payments are negative,
    /// a positive Payments out variance means the GL total is more negative.
    /// </summary>
    private static string HintFor(string bucket, bool ok, decimal variance)
    {
        if (ok)
            return "Totals agree.";

        var amt = Math.Abs(variance);
        return bucket switch
        {
            BucketCardIn when variance > 0 =>
                $"Statement card settles exceed via CARD journals by {amt:N2}. Missing receipts or wrong method?",
            BucketCardIn =>
                $"via CARD journals exceed statement settles by {amt:N2}. Timing, wrong method, or duplicate books?",
            BucketEftIn when variance > 0 =>
                $"Bank credits exceed via BANK receipts by {amt:N2}. Post missing receipt / overpayment slice.",
            BucketEftIn =>
                $"via BANK receipts exceed bank credits by {amt:N2}. Check timing or misclassified card.",
            BucketPaymentsOut when variance > 0 =>
                $"GL payments exceed statement outflows by {amt:N2}.",
            BucketPaymentsOut =>
                $"Statement outflows exceed GL payments by {amt:N2}. Post missing supplier/DD/expense.",
            BucketFees =>
                $"Fee difference {variance:N2}. Post missing bank charges or match fee lines.",
            _ => $"Difference {variance:N2}. Review Other lines and posting methods.",
        };
    }

    /// <summary>
    /// Amounts are signed; the classifiers treat negative values as money leaving the account.
    /// </summary>
    public sealed record StatementLineInput(
        DateTime StatementDate,
        string? Description,
        decimal Amount,
        string? Reference);

    public sealed record JournalLineInput(
        DateTime EntryDate,
        string? Reference,
        string? Description,
        decimal Amount);

    /// <summary>
    /// One report row; Status is "OK", "Check" or "Info".
    /// </summary>
    public sealed record BucketRow(
        string Bucket,
        decimal StatementTotal,
        int StatementLines,
        decimal GlTotal,
        int GlLines,
        decimal Variance,
        string Status,
        string Hint);

    /// <summary>
    /// FromDate and ToDate are the date-only, possibly swapped bounds actually used for filtering.
    /// </summary>
    public sealed record Result(
        DateTime FromDate,
        DateTime ToDate,
        string BankAccountName,
        string GlAccountCode,
        IReadOnlyList<BucketRow> Buckets,
        decimal StatementGrandTotal,
        decimal GlBankGrandTotal,
        decimal CashOnHandTotal,
        int CashOnHandLines,
        string SummaryNote);
}
