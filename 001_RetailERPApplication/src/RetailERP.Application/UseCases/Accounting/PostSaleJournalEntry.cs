/*
 * Turns a sale into one balanced journal entry and stores it through the unit of work's accounting
 * store. ExecuteAsync first validates the sale and the account codes, and blocks a repeat posting
 * by the sale's reference key. It then resolves the five accounts by code. CalculateCogsTotalAsync
 * supplies the stock cost and the VAT-bearing gross, and CreateLines builds the receivable,
 * revenue, optional VAT and optional cost/inventory lines from them. Company settings are read
 * twice: once for the cost and inventory codes, and once for the VAT rate used to derive unit
 * costs.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.Pricing;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Accounting;

/// <summary>
/// C-1.1 ACCOUNTING LINK — POSTING 1 of 2 (Sales/Cash-Sales).
///
/// Posts a single JournalEntryDto for a SaleDto:
///   - Subtotal = the VAT-EXCLUSIVE sale amount.
///   - TaxTotal = the VAT added on top of Subtotal.
///   - Gross (total debit, what the customer owes) = Subtotal + TaxTotal.
///
/// REVENUE WITH VAT: Dr Accounts Receivable (gross) / Cr Sales Revenue (Subtotal) / Cr VAT Output.
/// REVENUE WITHOUT VAT: Dr Accounts Receivable (total) / Cr Sales Revenue (total).
/// COGS LINKED (only when COGS is non-zero): Dr Cost of Goods Sold / Cr Inventory.
/// </summary>
public sealed class PostSaleJournalEntry
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly ICompanySettingsRepository _companySettings;
    /// <summary>
    /// Optional; when null, posting proceeds without an audit record.
    /// </summary>
    private readonly AuditRecorder? _audit;

    public PostSaleJournalEntry(
        IUnitOfWork uow,
        IProductRepository products,
        ICompanySettingsRepository companySettings,
        AuditRecorder? audit = null)
    {
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
        _products = products ?? throw new ArgumentNullException(nameof(products));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _audit = audit;
    }

    /// <summary>
    /// Returns the new journal id. Nothing is written when any check, account lookup or product
    /// lookup fails, because the entry is added only after all of them.
    /// </summary>
    public async Task<Guid> ExecuteAsync(
        SaleDto sale,
        string accountsReceivableAccountCode,
        string salesAccountCode,
        string vatOutputAccountCode,
        DateTime postedUtc,
        string? reference,
        CancellationToken ct = default,
        // When false, a sale whose reference key ("SALE|CUS:<cus>|SALE:<sale>")
        // already has a journal entry is rejected instead of being posted again.
        bool allowDuplicatePosting = false)
    {
        if (sale is null) throw new ArgumentNullException(nameof(sale));
        if (sale.Id == Guid.Empty) throw new ArgumentException("sale.Id cannot be empty.", nameof(sale));
        if (sale.CustomerId == Guid.Empty) throw new ArgumentException("sale.CustomerId cannot be empty.", nameof(sale));

        // All three account codes are required; a missing code fails here and an
        // unknown code fails in FindAccountByCodeOrThrow.
        string arCode = RequireCode(accountsReceivableAccountCode, nameof(accountsReceivableAccountCode));
        string salesCode = RequireCode(salesAccountCode, nameof(salesAccountCode));
        string vatCode = RequireCode(vatOutputAccountCode, nameof(vatOutputAccountCode));

        // A default DateTime means no time was given, so the current UTC time is used for the
        // journal date, the journal number and the audit record.
        DateTime whenUtc = postedUtc == default ? DateTime.UtcNow : postedUtc;

        // Duplicate-posting guard.
        string postingReferenceKey = BuildReferenceKey(sale.CustomerId, sale.Id);
        // The key is looked up with page 0 and size 5, and any hit at all blocks the posting, so
        // the page size only bounds the read.
        if (!allowDuplicatePosting)
        {
            var existing = await _uow.Accounting
                .SearchJournalEntriesAsync(null, null, postingReferenceKey, 0, 5, ct)
                .ConfigureAwait(false);
            if (existing.Count > 0)
            {
                throw new InvalidOperationException(
                    "Sales accounting for this Sale has already been posted.\n\n" +
                    $"Sale: {sale.Id}\n" +
                    $"Customer: {sale.CustomerId}");
            }
        }

        AccountDto ar = await FindAccountByCodeOrThrow(arCode, ct).ConfigureAwait(false);
        AccountDto salesAcc = await FindAccountByCodeOrThrow(salesCode, ct).ConfigureAwait(false);
        AccountDto vatOut = await FindAccountByCodeOrThrow(vatCode, ct).ConfigureAwait(false);

        // COGS/Inventory account codes come from the company settings.
        var companySettings = await _companySettings.GetAsync(ct).ConfigureAwait(false);

        // These two codes come from the settings rather than the caller and are not trimmed,
        // unlike the three caller codes. They are resolved even when the sale posts no cost of
        // goods, so a missing cost or inventory account stops every sale.
        AccountDto cogsAcc = await FindAccountByCodeOrThrow(CompanyGlCodes.CostOfGoodsSold(companySettings), ct).ConfigureAwait(false);
        AccountDto inventoryAcc = await FindAccountByCodeOrThrow(CompanyGlCodes.Inventory(companySettings), ct).ConfigureAwait(false);

        var subtotal = Round2(sale.Subtotal);
        var taxTotal = Round2(sale.TaxTotal);
        // Amounts are rounded before these checks, so a subtotal of 0.004 becomes 0.00 and, with
        // no tax, fails the both-zero test.
        if (subtotal < 0m || taxTotal < 0m) throw new InvalidOperationException("Sale Subtotal/TaxTotal cannot be negative for posting.");
        if (subtotal == 0m && taxTotal == 0m)
            throw new InvalidOperationException("Cannot post sales journal: sale Subtotal and TaxTotal are both zero.");

        // Gross receivable = Subtotal + VAT; revenue is the Subtotal when VAT applies.
        var gross = Round2(subtotal + taxTotal);
        // Without VAT the revenue line takes the whole gross, so the entry still balances. With
        // Subtotal 100.00 and TaxTotal 15.00, gross is 115.00, revenue is 100.00 and the VAT line
        // carries 15.00.
        var revenueCredit = taxTotal == 0m
            ? gross
            : subtotal;
        var (cogsTotal, standardRatedGross) = await CalculateCogsTotalAsync(sale, ct).ConfigureAwait(false);

        // The receivable line's LineTotal gets the standard-rated gross only when the sale carries
        // VAT; otherwise it is 0.
        var lines = CreateLines(
            ar.Id, gross, taxTotal == 0m ? 0m : standardRatedGross,
            salesAcc.Id, revenueCredit,
            vatOut.Id, taxTotal,
            cogsAcc.Id,
            inventoryAcc.Id,
            cogsTotal,
            sale.CustomerId, sale.Id);

        // Debits are the receivable gross plus cost, and credits are revenue plus VAT plus
        // inventory, which make the same sum. With the example above and a cost of 60.00, both
        // come to 175.00.
        decimal totalDebits = Round2(gross + cogsTotal);
        decimal totalCredits = Round2(gross + cogsTotal);

        var journalId = Guid.NewGuid();
        // The number is SAL-, then the posting date as yyyyMMdd, then the sale id as 32 hex digits
        // without hyphens.
        var number = $"SAL-{whenUtc:yyyyMMdd}-{sale.Id:N}";
        var refText = BuildReference(sale.CustomerId, sale.Id, reference);

        var dto = new JournalEntryDto(journalId, number, whenUtc, refText, lines, totalDebits, totalCredits);
        await _uow.Accounting.AddJournalEntryAsync(dto, ct).ConfigureAwait(false);

        // Written only after the entry is added, with gross and cost formatted to two decimal
        // places with group separators.
        if (_audit is not null)
            await _audit.RecordAsync("Accepted", "Invoice", sale.Id.ToString(), refText,
                $"Sale/invoice accepted for customer {sale.CustomerId}",
                new Dictionary<string, string> { ["gross"] = gross.ToString("N2"), ["cogs"] = cogsTotal.ToString("N2") },
                whenUtc, ct).ConfigureAwait(false);

        return journalId;
    }

    // Also the gross of the lines whose product carries VAT: the standard-rated part of the sale, the rest zero-rated.
    private async Task<(decimal CogsTotal, decimal StandardRatedGross)> CalculateCogsTotalAsync(SaleDto sale, CancellationToken ct)
    {
        var cogsTotal = 0m;
        var standardRatedGross = 0m;

        // Unit cost is resolved through ProductPriceResolver.ResolveUnitCostEx; products
        // without a usable cost contribute nothing.
        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        // Missing settings or an unregistered company give a rate of 0. A registered company uses
        // StandardVatRate as a percentage, so 15 becomes 0.15, and falls back to 0.15 when the
        // configured rate is not positive.
        var companyVatRegistered = settings?.IsVatRegistered ?? false;
        var vatRateDecimal = companyVatRegistered
            ? (settings?.StandardVatRate ?? 0m) > 0m ? settings!.StandardVatRate / 100m : 0.15m
            : 0m;

        foreach (var line in sale.Lines)
        {
            // Lines without a product, or with zero or negative quantity, add to neither the cost
            // nor the standard-rated gross.
            if (line.ProductId == Guid.Empty || line.Quantity <= 0m)
                continue;

            var product = await _products.GetByIdAsync(line.ProductId, ct).ConfigureAwait(false);
            // An unknown product aborts the whole posting before anything is stored.
            if (product is null)
                throw new InvalidOperationException($"Product not found for COGS calculation: {line.ProductId}");

            // VAT-bearing lines are counted before the stock check, so non-stock products still
            // add to the standard-rated gross.
            if (product.VatApplicable)
                standardRatedGross += line.LineTotal;

            // Only stock items drive COGS/Inventory posting; other product
            // classes never move inventory.
            if (product.Class != (int)ProductClass.Stock)
                continue;

            var unitCost = GetUnitCost(product, companyVatRegistered, vatRateDecimal);
            // Each line's cost is rounded before summing: 3 units at 1.335 give 4.005, which
            // becomes 4.01.
            if (unitCost > 0m)
                cogsTotal += Round2(line.Quantity * unitCost);
        }

        return (Round2(cogsTotal), Round2(standardRatedGross));
    }

    // Goods without a usable cost contribute 0 (no hard failure).
    private static decimal GetUnitCost(ProductDto product, bool companyVatRegistered, decimal vatRateDecimal)
    {
        // Only cost fields reach the resolver; selling prices are passed as null and the legacy
        // price as 0.
        return ProductPriceResolver.ResolveUnitCostEx(new ProductPriceInput(
            product.CostExVat,
            product.CostInclVat,
            SellExVat: null,
            SellInclVat: null,
            LegacyPrice: 0m,
            ProductVatApplicable: product.VatApplicable),
            companyVatRegistered,
            vatRateDecimal);
    }

    private static IReadOnlyList<JournalEntryLineDto> CreateLines(
        Guid arAccountId,
        decimal arGross,
        decimal arStandardRatedGross,
        Guid salesAccountId,
        decimal revenueCreditAmount,
        Guid vatOutputAccountId,
        decimal vatAmount,
        Guid cogsAccountId,
        Guid inventoryAccountId,
        decimal cogsAmount,
        Guid customerId,
        Guid saleId)
    {
        // The receivable line always comes first and carries the sale's VAT as TaxAmount, and the
        // revenue line always follows it.
        var lines = new List<JournalEntryLineDto>
        {
            new(arAccountId, Debit: arGross, Credit: 0m,
                Memo: $"Sale Accounts Receivable (gross) CUS:{customerId} SALE:{saleId}", LineTotal: arStandardRatedGross, TaxAmount: vatAmount),
            new(salesAccountId, Debit: 0m, Credit: revenueCreditAmount,
                Memo: $"Sale Revenue SALE:{saleId}")
        };

        // Zero amounts add no lines, so a VAT-free sale without stock cost has two lines and a
        // sale with both VAT and stock cost has five.
        if (vatAmount != 0m)
        {
            lines.Add(new(vatOutputAccountId, Debit: 0m, Credit: vatAmount,
                Memo: $"Sale VAT Output SALE:{saleId}"));
        }

        // The cost and inventory lines carry the same amount, so adding them never unbalances the
        // entry.
        if (cogsAmount != 0m)
        {
            lines.Add(new(cogsAccountId, Debit: cogsAmount, Credit: 0m,
                Memo: $"Sale Cost of Goods Sold SALE:{saleId}"));

            lines.Add(new(inventoryAccountId, Debit: 0m, Credit: cogsAmount,
                Memo: $"Sale Inventory Reduction SALE:{saleId}"));
        }

        return lines;
    }

    private async Task<AccountDto> FindAccountByCodeOrThrow(string code, CancellationToken ct)
    {
        // Lookup uses the code exactly as passed in. A null result stops the posting, with the
        // code in the message.
        var account = await _uow.Accounting.GetAccountByCodeAsync(code, ct).ConfigureAwait(false);
        if (account is null)
            throw new InvalidOperationException("Account not found in Chart of Accounts: " + code);
        return account;
    }

    /// <summary>Returns the trimmed code, or throws when it is missing.</summary>
    private static string RequireCode(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException(parameterName + " is required.", parameterName);
        // Trimming means " 1100 " and "1100" are looked up as the same code.
        return value.Trim();
    }

    /// <summary>
    /// The key depends only on the customer and sale ids, so it is the same on every call for one
    /// sale and is what the duplicate check searches for.
    /// </summary>
    private static string BuildReferenceKey(Guid customerId, Guid saleId)
        => $"SALE|CUS:{customerId}|SALE:{saleId}";

    private static string BuildReference(Guid customerId, Guid saleId, string? reference)
    {
        var key = BuildReferenceKey(customerId, saleId);
        var extra = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        // A supplied reference is trimmed and appended after |REF:, so the stored reference always
        // begins with the duplicate-check key.
        return extra is null ? key : key + "|REF:" + extra;
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
