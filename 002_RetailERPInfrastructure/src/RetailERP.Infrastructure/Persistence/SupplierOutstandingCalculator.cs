/*
 * Builds the list of open supplier documents and their unpaid amounts, either for one supplier or
 * for every active supplier. GetForSupplierAsync loads payment allocations into one lookup keyed
 * by document id. It then gathers goods receipts, returns journals, expense journals and take-on
 * rows, and reduces each by that lookup. The accounts payable account id, resolved once per call,
 * decides which journal lines count as amounts owed; when no such account is found, the GRV
 * expense, GRV stock and SRV lookups return nothing. Debit and credit note totals are then spread
 * over the gathered rows, oldest first, and the result is sorted newest first.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Supplier outstanding: GRV + SRV (AP credits), take-on backlog, less debit notes, less supplier credit notes.
/// - GRV stock AP  → <see cref="SupplierOutstandingMode.Validation"/>: AP credits of GRV journals (GRV|SUP:{supplierCode}|REF:{grvNumber})
/// - GRV stock AP  → <see cref="SupplierOutstandingMode.Settlement"/>: GRV line totals
/// - GRV expenses  → EXP journal: AP credit (journal number EXP-{grvNumber})
/// - SRV           → SRV journal: AP credit (grouped by SRV number)
/// - Expenses      → supplier expense journal: AP credit (EXP|SUP:{supplierCode}|REF:{invoice}, memo SUPPLIEREXPENSE|...)
/// - Take-on       → TakeOnOutstandingCalculator
/// - Debit notes   → DebitNote journal memo: DEBITNOTE|{supplierDisplayName}|..., and faulty-stock credit notes (CRN|SUP:{supplierCode}|...)
/// - Credit notes  → TakeOnOutstandingCalculator supplier credit total
/// </summary>
internal static class SupplierOutstandingCalculator
{
    /// <summary>
    /// Fixed namespace for the name-based ids given to SRV groups. Payment allocations are matched
    /// to these ids, so changing the value would stop existing allocations from reducing SRV
    /// balances.
    /// </summary>
    private static readonly System.Guid SrvDocumentIdNamespace =
        new("a8f3c2e1-9b4d-4f6a-bcde-0123456789ab");

    /// <summary>
    /// No as-of date is passed here, so every row reflects all postings to date. Suppliers are
    /// processed one after another because they share one DbContext, which does not allow
    /// concurrent queries.
    /// </summary>
    public static async Task<IReadOnlyList<SupplierOutstandingInvoiceDto>> GetAllAsync(
        RetailErpDbContext db,
        SupplierOutstandingMode mode,
        CancellationToken ct = default)
    {
        // Only active suppliers with a non-empty code are included; GetForSupplierAsync would
        // return nothing for a blank code anyway.
        var suppliers = await db.Suppliers
            .AsNoTracking()
            .Where(s => s.IsActive && s.SupplierCode != null && s.SupplierCode != string.Empty)
            .Select(s => new
            {
                s.Id,
                s.SupplierCode,
                s.PaymentTermsDays
            })
            .ToListAsync(ct).ConfigureAwait(false);

        var all = new List<SupplierOutstandingInvoiceDto>();
        foreach (var s in suppliers)
        {
            var rows = await GetForSupplierAsync(db, s.Id, s.SupplierCode, s.PaymentTermsDays, mode, ct: ct)
                .ConfigureAwait(false);
            all.AddRange(rows);
        }

        // Rows from all suppliers are merged, so the final sort interleaves suppliers by date,
        // newest first, with invoice number as tie-breaker.
        return all
            .OrderByDescending(x => x.InvoiceDate)
            .ThenByDescending(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// When asOfDate is given, its date part cuts off payments, GRV headers, SRV and expense
    /// journals, and it is passed to the take-on and debit note lookups, giving a balance as at the
    /// end of that day.
    /// </summary>
    public static async Task<IReadOnlyList<SupplierOutstandingInvoiceDto>> GetForSupplierAsync(
        RetailErpDbContext db,
        Guid supplierId,
        string supplierCode,
        int supplierPaymentTermsDays,
        SupplierOutstandingMode mode,
        DateTime? asOfDate = null,
        CancellationToken ct = default)
    {
        // An empty id or blank code yields an empty list rather than a query, since every
        // reference filter below is built from the code.
        if (supplierId == Guid.Empty || string.IsNullOrWhiteSpace(supplierCode))
        {
            return Array.Empty<SupplierOutstandingInvoiceDto>();
        }

        // Reference prefixes are built from the trimmed, upper-cased code, so codes differing only
        // in case or surrounding spaces resolve the same journals.
        var normalizedSupplierCode = supplierCode.Trim().ToUpperInvariant();
        var normalizedPaymentTerms = SupplierPaymentTerms.NormalizeDays(supplierPaymentTermsDays);
        var asOf = asOfDate?.Date;

        // Payments and settlement discounts both count as settled. One lookup serves GRV ids,
        // generated SRV ids, expense journal ids and take-on rows. Example: paid 900 plus discount
        // 100 settles 1000.
        var settledQuery = db.Set<SupplierPaymentAllocationEntity>()
            .AsNoTracking()
            .Where(x => x.SupplierId == supplierId);

        if (asOf.HasValue)
        {
            settledQuery = settledQuery.Where(x => x.PaymentDateUtc.Date <= asOf.Value);
        }

        var settledRows = await settledQuery
            .GroupBy(x => x.InvoiceId)
            .Select(g => new
            {
                InvoiceId = g.Key,
                SettledAmount = g.Sum(x => x.PaidAmount + x.DiscountAmount)
            })
            .ToListAsync(ct).ConfigureAwait(false);

        var settledLookup = settledRows.ToDictionary(x => x.InvoiceId, x => x.SettledAmount);

        var grvQuery = db.Set<GrvHeaderEntity>()
            .AsNoTracking()
            .Join(
                db.Set<GrvLineEntity>().AsNoTracking(),
                h => h.Id,
                l => l.GrvHeaderId,
                (h, l) => new { Header = h, Line = l })
            .Where(x => x.Header.SupplierId == supplierId);

        if (asOf.HasValue)
        {
            grvQuery = grvQuery.Where(x => x.Header.Date.Date <= asOf.Value);
        }

        // One row per GRV header, with its line totals summed. A GRV without a number uses its
        // header id as text, which is also the key for the expense and stock credit lookups.
        var grvRows = await grvQuery
            .GroupBy(x => new { x.Header.Id, x.Header.GrvNumber, x.Header.Date, x.Header.DueDate })
            .Select(g => new
            {
                InvoiceId = g.Key.Id,
                InvoiceNumber = string.IsNullOrWhiteSpace(g.Key.GrvNumber) ? g.Key.Id.ToString() : g.Key.GrvNumber,
                InvoiceDate = g.Key.Date,
                StoredDueDate = g.Key.DueDate,
                InvoiceTotal = g.Sum(x => x.Line.LineTotal)
            })
            .ToListAsync(ct).ConfigureAwait(false);

        // An empty id here makes the expense, stock and SRV loaders return nothing.
        var apAccountId = await GetAccountsPayableAccountIdAsync(db, ct).ConfigureAwait(false);
        var expenseCredits = await LoadGrvExpenseCreditsByGrvNumberAsync(
                db,
                grvRows.Select(x => x.InvoiceNumber).ToList(),
                apAccountId,
                ct)
            .ConfigureAwait(false);
        // Stock AP credits are loaded only in Validation mode; Settlement mode uses an empty
        // lookup and never reads it.
        var stockApCredits = mode == SupplierOutstandingMode.Validation
            ? await LoadGrvStockApCreditsByGrvNumberAsync(
                    db,
                    normalizedSupplierCode,
                    grvRows.Select(x => x.InvoiceNumber).ToList(),
                    apAccountId,
                    ct)
                .ConfigureAwait(false)
            : new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        var result = new List<SupplierOutstandingInvoiceDto>();
        foreach (var row in grvRows)
        {
            settledLookup.TryGetValue(row.InvoiceId, out var paid);

            expenseCredits.TryGetValue(row.InvoiceNumber, out var grvExpenseCred);

            decimal grvBase;
            if (mode == SupplierOutstandingMode.Validation)
            {
                stockApCredits.TryGetValue(row.InvoiceNumber, out var grvStockCred);
                // In Validation mode a GRV with neither a positive stock credit nor a positive
                // expense credit is skipped, even if its lines have value.
                if (grvStockCred <= 0 && grvExpenseCred <= 0)
                {
                    continue;
                }

                grvBase = grvStockCred;
            }
            else
            {
                grvBase = row.InvoiceTotal;
            }

            // Example in Settlement mode: line total 1000, expense credit 50 and settled 300 give
            // 750. Fully paid or overpaid documents drop out.
            var outstanding = grvBase + grvExpenseCred - paid;
            if (outstanding <= 0)
            {
                continue;
            }

            // The stored GRV due date is passed alongside the date and normalized terms, unlike
            // SRV and expense rows, which pass null.
            result.Add(new SupplierOutstandingInvoiceDto(
                row.InvoiceId,
                row.InvoiceNumber,
                row.InvoiceDate,
                SupplierPaymentTerms.ResolveDueDate(row.InvoiceDate, row.StoredDueDate, normalizedPaymentTerms),
                outstanding));
        }

        // SRV and expense rows are appended to the same list, so the debit note spreading below
        // covers them too.
        await AppendSrvOutstandingAsync(
                db,
                normalizedSupplierCode,
                normalizedPaymentTerms,
                apAccountId,
                settledLookup,
                asOf,
                result,
                ct)
            .ConfigureAwait(false);

        await AppendSupplierExpenseOutstandingAsync(db, normalizedSupplierCode, normalizedPaymentTerms, apAccountId, settledLookup, asOf, result, ct)
            .ConfigureAwait(false);

        // Take-on rows use the same settled lookup, so allocations against take-on document ids
        // reduce them as well.
        var takeOnRows = await TakeOnOutstandingCalculator.GetSupplierAsync(
                db,
                normalizedSupplierCode,
                normalizedPaymentTerms,
                settledLookup,
                asOf,
                ct)
            .ConfigureAwait(false);
        result.AddRange(takeOnRows);

        // Debit note journals are matched by display name in their memo, not by code, so the name
        // is read separately.
        var supplierDisplayName = await db.Suppliers
            .AsNoTracking()
            .Where(x => x.Id == supplierId)
            .Select(x => x.DisplayName)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        var debitNoteTotal = await LoadSupplierDebitNoteTotalAsync(db, supplierDisplayName, normalizedSupplierCode, asOf, ct)
            .ConfigureAwait(false);
        var creditNoteTotal = await TakeOnOutstandingCalculator.GetSupplierCreditTotalAsync(db, normalizedSupplierCode, asOf, ct)
            .ConfigureAwait(false);
        // Debit notes and supplier credit notes are pooled into one amount before spreading. With
        // no rows, the offset is not applied.
        var offsetTotal = debitNoteTotal + creditNoteTotal;
        if (offsetTotal > 0 && result.Count > 0)
        {
            result = ApplySupplierDebitNotes(result, offsetTotal);
        }

        return result
            .OrderByDescending(x => x.InvoiceDate)
            .ThenByDescending(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Spreads the offset over invoices oldest first, ordering ties by number. Example: invoices of
    /// 100 then 50 with an offset of 120 remove the first and leave the second at 30. Any offset
    /// left after the last invoice is dropped.
    /// </summary>
    private static List<SupplierOutstandingInvoiceDto> ApplySupplierDebitNotes(
        List<SupplierOutstandingInvoiceDto> invoices,
        decimal debitNoteTotal)
    {
        var remaining = debitNoteTotal;
        var adjusted = new List<SupplierOutstandingInvoiceDto>();
        foreach (var invoice in invoices.OrderBy(x => x.InvoiceDate).ThenBy(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase))
        {
            if (remaining <= 0)
            {
                adjusted.Add(invoice);
                continue;
            }

            // The reduction never exceeds the invoice balance, and both figures are rounded to
            // cents so small decimal residues do not leave near-zero rows.
            var reduction = Math.Min(invoice.OutstandingAmount, remaining);
            var newOutstanding = Math.Round(invoice.OutstandingAmount - reduction, 2, MidpointRounding.AwayFromZero);
            remaining = Math.Round(remaining - reduction, 2, MidpointRounding.AwayFromZero);
            // Fully offset invoices are removed rather than kept at zero.
            if (newOutstanding > 0)
            {
                adjusted.Add(invoice with { OutstandingAmount = newOutstanding });
            }
        }

        return adjusted;
    }

    /// <summary>
    /// Sums the debit totals of journals whose memo begins with the debit note prefix for this
    /// display name, or whose reference begins with the faulty-stock credit note prefix for this
    /// code, rounded to cents.
    /// </summary>
    private static async Task<decimal> LoadSupplierDebitNoteTotalAsync(
        RetailErpDbContext db,
        string? supplierDisplayName,
        string normalizedSupplierCode,
        DateTime? asOfDate,
        CancellationToken ct)
    {
        // A blank display name returns zero before the credit note prefix is used, so such
        // suppliers get no offset from either source.
        if (string.IsNullOrWhiteSpace(supplierDisplayName))
        {
            return 0m;
        }

        var prefix = "DEBITNOTE|" + supplierDisplayName.Trim() + "|";
        // Faulty-stock credit notes lower what is owed as debit notes do.
        var creditNotePrefix = "CRN|SUP:" + normalizedSupplierCode + "|";
        var query = db.JournalEntries.AsNoTracking()
            .Where(j => (j.Memo != null && j.Memo.StartsWith(prefix)) || (j.Reference != null && j.Reference.StartsWith(creditNotePrefix)));

        if (asOfDate.HasValue)
        {
            query = query.Where(j => j.EntryDateUtc.Date <= asOfDate.Value);
        }

        var total = await query.SumAsync(j => j.TotalDebit, ct).ConfigureAwait(false);
        return Math.Round(total, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Uses the earliest created company settings row to map the AP GL code, then finds the active
    /// account with that code. If none matches, Guid.Empty comes back.
    /// </summary>
    private static async Task<Guid> GetAccountsPayableAccountIdAsync(RetailErpDbContext db, CancellationToken ct)
    {
        var settings = await db.CompanySettings.AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        var apCode = CompanyGlCodes.AccountsPayableFromMapping(settings?.GlAccountsPayable);

        return await db.Accounts.AsNoTracking()
            .Where(a => a.IsActive && a.Code == apCode)
            .Select(a => a.Id)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns AP credits per GRV number for journals referenced GRV|SUP:{code}|REF:{number},
    /// summing several journals for the same GRV. Journals for numbers not in the list are ignored.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> LoadGrvStockApCreditsByGrvNumberAsync(
        RetailErpDbContext db,
        string normalizedSupplierCode,
        IReadOnlyList<string> grvNumbers,
        Guid apAccountId,
        CancellationToken ct)
    {
        var lookup = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (grvNumbers.Count == 0 || apAccountId == Guid.Empty)
        {
            return lookup;
        }

        var referenceFilter = "GRV|SUP:" + normalizedSupplierCode + "|REF:";
        // All of the supplier's GRV journals are loaded with their lines and matched to the
        // requested numbers in memory, since the number sits inside the reference.
        var journals = await db.JournalEntries.AsNoTracking()
            .Include(j => j.Lines)
            .Where(j => j.Reference != null && j.Reference.StartsWith(referenceFilter))
            .ToListAsync(ct).ConfigureAwait(false);

        foreach (var journal in journals)
        {
            var grvNumber = ExtractGrvNumberFromReference(journal.Reference, normalizedSupplierCode);
            if (string.IsNullOrWhiteSpace(grvNumber) || !grvNumbers.Contains(grvNumber))
            {
                continue;
            }

            var apCredit = SumApCredit(journal.Lines, apAccountId);
            if (apCredit <= 0)
            {
                continue;
            }

            lookup.TryGetValue(grvNumber, out var existing);
            lookup[grvNumber] = existing + apCredit;
        }

        return lookup;
    }

    /// <summary>
    /// Takes the text between the REF: marker and the next pipe, trimmed. Example:
    /// "GRV|SUP:ABC|REF:G001|X" gives "G001"; without a trailing pipe, the rest of the string is
    /// taken. Returns null when the prefix is missing.
    /// </summary>
    private static string? ExtractGrvNumberFromReference(string? reference, string normalizedSupplierCode)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        var prefix = "GRV|SUP:" + normalizedSupplierCode + "|REF:";
        var idx = reference.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
        {
            return null;
        }

        var start = idx + prefix.Length;
        var nextSeg = reference.IndexOf('|', start);
        return nextSeg >= 0
            ? reference[start..nextSeg].Trim()
            : reference[start..].Trim();
    }

    /// <summary>
    /// Matches journals numbered EXP- followed by a GRV number from the list and sums their AP
    /// credits per number. Example: journal EXP-G001 adds to the G001 entry.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> LoadGrvExpenseCreditsByGrvNumberAsync(
        RetailErpDbContext db,
        IReadOnlyList<string> grvNumbers,
        Guid apAccountId,
        CancellationToken ct)
    {
        var lookup = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (grvNumbers.Count == 0 || apAccountId == Guid.Empty)
        {
            return lookup;
        }

        // The text after the four-character EXP- prefix is compared in the query, so only journals
        // for the requested GRVs are loaded.
        var journals = await db.JournalEntries.AsNoTracking()
            .Include(j => j.Lines)
            .Where(j => j.JournalNumber != null
                && j.JournalNumber.StartsWith("EXP-")
                && grvNumbers.Contains(j.JournalNumber.Substring(4)))
            .ToListAsync(ct).ConfigureAwait(false);

        foreach (var journal in journals)
        {
            var amount = SumApCredit(journal.Lines, apAccountId);
            if (amount <= 0)
            {
                continue;
            }

            var grvNumber = journal.JournalNumber[4..];
            lookup.TryGetValue(grvNumber, out var existing);
            lookup[grvNumber] = existing + amount;
        }

        return lookup;
    }

    /// <summary>
    /// Groups SRV journals by SRV number and sums their AP credits. It adds one row per group still
    /// owed, dated by the latest journal in the group and labelled with the SRV number and any
    /// supplier reference.
    /// </summary>
    private static async Task AppendSrvOutstandingAsync(
        RetailErpDbContext db,
        string normalizedSupplierCode,
        int paymentTermsDays,
        Guid apAccountId,
        IReadOnlyDictionary<Guid, decimal> settledLookup,
        DateTime? asOfDate,
        List<SupplierOutstandingInvoiceDto> result,
        CancellationToken ct)
    {
        if (apAccountId == Guid.Empty)
        {
            return;
        }

        // Contains selects candidates broadly; TryParseSrvDocumentReference then requires SRV as
        // the first segment and an exact supplier code match.
        var referenceFilter = "SRV|SUP:" + normalizedSupplierCode + "|";
        var journalQuery = db.JournalEntries.AsNoTracking()
            .Include(j => j.Lines)
            .Where(j => j.Reference != null && j.Reference.Contains(referenceFilter));

        if (asOfDate.HasValue)
        {
            journalQuery = journalQuery.Where(j => j.EntryDateUtc.Date <= asOfDate.Value);
        }

        var journals = await journalQuery.ToListAsync(ct).ConfigureAwait(false);
        var grouped = new Dictionary<string, (decimal Total, DateTime Latest, string? SupplierRef, string SrvNumber)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var journal in journals)
        {
            if (!TryParseSrvDocumentReference(journal.Reference, normalizedSupplierCode,
                    out var groupKey, out var srvNumber, out var supplierRef))
            {
                continue;
            }

            var apCredit = SumApCredit(journal.Lines, apAccountId);
            if (apCredit <= 0)
            {
                continue;
            }

            // For a repeated group, the latest entry date wins. A non-null supplier reference from
            // the current journal replaces the earlier one, and the SRV number text is taken from
            // the current journal.
            if (grouped.TryGetValue(groupKey, out var existing))
            {
                grouped[groupKey] = (
                    existing.Total + apCredit,
                    journal.EntryDateUtc > existing.Latest ? journal.EntryDateUtc : existing.Latest,
                    supplierRef ?? existing.SupplierRef,
                    srvNumber);
            }
            else
            {
                grouped[groupKey] = (apCredit, journal.EntryDateUtc, supplierRef, srvNumber);
            }
        }

        foreach (var (groupKey, (total, latest, supplierRef, srvNumber)) in grouped)
        {
            // The upper-cased key gives the same id on every run, so payment allocations recorded
            // against it are found again. Example: key "SRV|SUP:ABC|SRV:S12" always maps to one
            // id.
            var invoiceId = CreateStableDocumentId(SrvDocumentIdNamespace, groupKey.ToUpperInvariant());
            settledLookup.TryGetValue(invoiceId, out var paid);
            var outstanding = total - paid;
            if (outstanding <= 0)
            {
                continue;
            }

            // Example: SRV number S12 with reference INV9 gives "SRV S12 (INV9)"; without a
            // reference, it gives "SRV S12".
            var label = string.IsNullOrWhiteSpace(supplierRef)
                ? "SRV " + srvNumber
                : $"SRV {srvNumber} ({supplierRef})";
            result.Add(new SupplierOutstandingInvoiceDto(
                invoiceId,
                label,
                latest,
                SupplierPaymentTerms.ComputeDueDate(latest, null, paymentTermsDays),
                outstanding));
        }
    }

    /// <summary>
    /// Adds one row per supplier expense journal that has both the SUPPLIEREXPENSE memo and the EXP
    /// reference for this code. Each row owes its AP credits less settled amounts.
    /// </summary>
    private static async Task AppendSupplierExpenseOutstandingAsync(
        RetailErpDbContext db,
        string normalizedSupplierCode,
        int paymentTermsDays,
        Guid apAccountId,
        IReadOnlyDictionary<Guid, decimal> settledLookup,
        DateTime? asOfDate,
        List<SupplierOutstandingInvoiceDto> result,
        CancellationToken ct)
    {
        var referenceFilter = "EXP|SUP:" + normalizedSupplierCode + "|REF:";
        var journalQuery = db.JournalEntries.AsNoTracking()
            .Include(j => j.Lines)
            .Where(j => j.Memo != null && j.Memo.StartsWith("SUPPLIEREXPENSE|")
                && j.Reference != null && j.Reference.StartsWith(referenceFilter));

        if (asOfDate.HasValue)
        {
            journalQuery = journalQuery.Where(j => j.EntryDateUtc.Date <= asOfDate.Value);
        }

        // Each expense is its own document, settled by allocations to its journal id.
        foreach (var journal in await journalQuery.ToListAsync(ct).ConfigureAwait(false))
        {
            settledLookup.TryGetValue(journal.Id, out var paid);
            var outstanding = SumApCredit(journal.Lines, apAccountId) - paid;
            if (outstanding <= 0)
            {
                continue;
            }

            // The journal number serves as the invoice number, and the due date is computed from
            // the entry date and terms.
            result.Add(new SupplierOutstandingInvoiceDto(
                journal.Id,
                journal.JournalNumber,
                journal.EntryDateUtc,
                SupplierPaymentTerms.ComputeDueDate(journal.EntryDateUtc, null, paymentTermsDays),
                outstanding));
        }
    }

    /// <summary>
    /// Builds a name-based version 5 UUID: SHA-1 over the namespace bytes followed by the UTF-8
    /// name, with the first 16 bytes kept and the version and variant bits set.
    /// </summary>
    private static Guid CreateStableDocumentId(Guid namespaceId, string name)
    {
        var namespaceBytes = namespaceId.ToByteArray();
        // Guid.ToByteArray stores the first three fields little-endian. Swapping gives big-endian
        // order for hashing, and the second swap reverses it before the Guid is constructed.
        SwapGuidByteOrder(namespaceBytes);

        var nameBytes = System.Text.Encoding.UTF8.GetBytes(name);
        var hash = System.Security.Cryptography.SHA1.HashData(namespaceBytes.Concat(nameBytes).ToArray());
        var newGuid = new byte[16];
        Array.Copy(hash, newGuid, 16);

        // Sets the high nibble of byte 6 to 5 for the version and the top two bits of byte 8 to 10
        // for the variant.
        newGuid[6] = (byte)((newGuid[6] & 0x0F) | 0x50);
        newGuid[8] = (byte)((newGuid[8] & 0x3F) | 0x80);
        SwapGuidByteOrder(newGuid);

        return new Guid(newGuid);
    }

    /// <summary>
    /// Reverses the first four-byte field and the two two-byte fields, converting between Guid's
    /// little-endian layout and big-endian order. Applying it twice restores the input.
    /// </summary>
    private static void SwapGuidByteOrder(byte[] guidBytes)
    {
        Swap(guidBytes, 0, 3);
        Swap(guidBytes, 1, 2);
        Swap(guidBytes, 4, 5);
        Swap(guidBytes, 6, 7);
    }

    private static void Swap(byte[] bytes, int left, int right)
    {
        (bytes[left], bytes[right]) = (bytes[right], bytes[left]);
    }

    /// <summary>
    /// Only credits on the AP account count. Debits on that account and all other lines are
    /// ignored, so a journal that only debits AP yields zero here.
    /// </summary>
    private static decimal SumApCredit(IEnumerable<JournalEntryLineEntity> lines, Guid apAccountId)
    {
        decimal total = 0;
        foreach (var line in lines)
        {
            if (line.AccountId == apAccountId)
            {
                total += line.Credit;
            }
        }

        return total;
    }

    /// <summary>
    /// Accepts references shaped SRV|SUP:{code}|SRV:{number} with an optional |REF:{supplierRef}.
    /// It returns false for anything else, leaving the outputs empty.
    /// </summary>
    private static bool TryParseSrvDocumentReference(
        string? reference,
        string normalizedSupplierCode,
        out string groupKey,
        out string srvNumber,
        out string? supplierReference)
    {
        groupKey = string.Empty;
        srvNumber = string.Empty;
        supplierReference = null;

        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        // Empty segments are removed and the others trimmed, so doubled pipes or spaces around
        // segments do not stop a match.
        var parts = reference.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 3)
        {
            return false;
        }

        if (!parts[0].Equals("SRV", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var supSeg = parts[1];
        if (!supSeg.StartsWith("SUP:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The code in the reference is upper-cased before the ordinal comparison, matching the
        // already normalized code.
        var supCode = supSeg[4..].Trim().ToUpperInvariant();
        if (!string.Equals(supCode, normalizedSupplierCode, StringComparison.Ordinal))
        {
            return false;
        }

        var srvSeg = parts[2];
        if (!srvSeg.StartsWith("SRV:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        srvNumber = srvSeg[4..].Trim();
        if (string.IsNullOrWhiteSpace(srvNumber))
        {
            return false;
        }

        // The key is rebuilt from the normalized code and the trimmed number, and the grouping
        // dictionary ignores case. References differing only in case, spacing or the REF segment
        // therefore fall into one group.
        groupKey = "SRV|SUP:" + normalizedSupplierCode + "|SRV:" + srvNumber;
        if (parts.Length >= 4 && parts[3].StartsWith("REF:", StringComparison.OrdinalIgnoreCase))
        {
            supplierReference = parts[3][4..].Trim();
        }

        return true;
    }
}
