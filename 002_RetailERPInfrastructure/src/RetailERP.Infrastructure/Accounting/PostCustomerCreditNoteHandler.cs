/*
 * Posts a customer credit note in one pass: it numbers the note, prices its lines, records stock
 * and serial-number returns, builds a balanced journal entry, optionally marks the original
 * invoice credited, then saves. Line totals set the header totals, which set the journal amounts.
 * The product lookup is loaded once and shared by the stock loop and the cost calculation.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities.Sales;
using InventoryRepository = RetailERP.Infrastructure.Persistence.InventoryRepository;

namespace RetailERP.Infrastructure.Accounting;

public class PostCustomerCreditNoteHandler
{
  private readonly RetailErpDbContext _db;
  public PostCustomerCreditNoteHandler(RetailErpDbContext db) { _db = db; }

  public async Task<Guid> HandleAsync(PostCustomerCreditNoteCommand cmd, CancellationToken ct = default)
  {
    // Rejects null or empty line lists before any query runs, so an empty note never takes a
    // number.
    if (cmd.Lines == null || cmd.Lines.Count == 0)
      throw new InvalidOperationException("Credit note must have at least one line.");

    // Generate next CreditNoteNumber like CN-000001
    var lastCnNumber = await _db.CustomerCreditNoteHeaders
        .OrderByDescending(x => x.CreatedUtc)
        .Select(x => x.CreditNoteNumber)
        .FirstOrDefaultAsync(ct);

    // The next number follows the most recently created note, not the highest number: "CN-000041"
    // gives tail "000041", parsed as 41, so this note is "CN-000042". With no prior note, no "CN-"
    // prefix or an unparsable tail, numbering restarts at 1.
    int nextCn = 1;
    if (!string.IsNullOrEmpty(lastCnNumber) && lastCnNumber.StartsWith("CN-"))
    {
      var tail = lastCnNumber.Substring(3, lastCnNumber.Length - 3);
      if (int.TryParse(tail, out var val)) nextCn = val + 1;
    }
    var cnNumber = $"CN-{nextCn:D6}"; // Format as CN-000001, etc.

    // --- Lines: calculate totals ---
    var lines = cmd.Lines.Select(l =>
    {
      // Each line is rounded to cents before VAT is taken from it, e.g. 3 × 19.99 = 59.97, and at
      // a rate of 0.15 VAT is 8.9955, rounded to 9.00; header totals sum these rounded figures.
      var lineTot = Math.Round(l.Quantity * l.UnitPrice, 2);
      var vat = Math.Round(lineTot * l.VatRate, 2);
      return new CustomerCreditNoteLineEntity
      {
        Id = Guid.NewGuid(),
        ProductId = l.ProductId,
        Description = l.Description,
        Quantity = l.Quantity,
        UnitPrice = l.UnitPrice,
        LineTotal = lineTot,
        VatAmount = vat,
        VatCodeId = l.VatCodeId
      };
    }).ToList();

    var subTotal = lines.Sum(x => x.LineTotal);
    var vatTotal = lines.Sum(x => x.VatAmount);
    var grandTotal = subTotal + vatTotal;

    // The header is stored already posted, and its Id is reused for serial returns and the journal
    // reference.
    var header = new CustomerCreditNoteHeaderEntity
    {
      Id = Guid.NewGuid(),
      CreditNoteNumber = cnNumber,
      CreditNoteDate = cmd.CreditNoteDate,
      OriginalInvoiceId = cmd.OriginalInvoiceId,
      CustomerId = cmd.CustomerId,
      Reason = cmd.Reason,
      SubTotal = subTotal,
      VatAmount = vatTotal,
      TotalAmount = grandTotal,
      IsPosted = true,
      CreatedUtc = DateTime.UtcNow,
      CreatedByUserId = cmd.CreatedByUserId,
      Lines = lines,
    };
    _db.CustomerCreditNoteHeaders.Add(header);

    // Each real product id is looked up once; with none, the query is skipped and an empty
    // dictionary is used. Products missing from it, or whose Class is not 1, get no stock
    // movement.
    var productIds = lines
      .Where(l => l.ProductId.HasValue && l.ProductId.Value != Guid.Empty)
      .Select(l => l.ProductId!.Value)
      .Distinct()
      .ToList();
    var products = productIds.Count == 0
      ? new Dictionary<Guid, ProductEntity>()
      : await _db.Products
          .Where(p => productIds.Contains(p.Id))
          .ToDictionaryAsync(p => p.Id, ct)
          .ConfigureAwait(false);

    var inventory = new InventoryRepository(_db);
    foreach (var line in lines.Where(x => x.ProductId.HasValue && x.ProductId.Value != Guid.Empty))
    {
      if (!products.TryGetValue(line.ProductId!.Value, out var prod) || prod.Class != 1)
        continue;

      var mv = new StockMovementDto(
          Guid.NewGuid(),
          line.ProductId!.Value,
          line.Quantity,
          DateTime.UtcNow,
          "SaleReturn",
          cnNumber);

      await inventory.AddStockMovementAsync(mv, ct).ConfigureAwait(false);
    }

    if (cmd.SerialNumbersByProduct != null && cmd.SerialNumbersByProduct.Count > 0)
    {
      var serialRepo = new SerialNumberRepository(_db);
      foreach (var kv in cmd.SerialNumbersByProduct)
      {
        // Entries with an empty product id or no serials are skipped.
        if (kv.Key == Guid.Empty || kv.Value == null || kv.Value.Count == 0)
          continue;

        await serialRepo.ReturnOnCreditNoteAsync(
            header.Id,
            cmd.OriginalInvoiceId,
            kv.Key,
            kv.Value,
            cnNumber,
            cmd.CreatedByUserId,
            ct).ConfigureAwait(false);
      }
    }

    // ── Cost of goods sold reversal: restore stock at original cost ──
    var cogsTotal = InvoiceCogsHelper.CalculateCogsTotal(
        lines.Select(l => (l.ProductId ?? Guid.Empty, l.Quantity)),
        products);

    // ── Company GL mapping ──
    var comp = await _db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync(ct);
    // Codes come from the earliest created company settings row; with no row, null goes to each
    // mapping.
    var arCode = CompanyGlCodes.AccountsReceivableFromMapping(comp?.GlAccountsReceivable);
    var revCode = CompanyGlCodes.SalesRevenueFromMapping(comp?.GlSalesRevenue);
    var vatCode = CompanyGlCodes.VatOutputFromMapping(comp?.GlVatOutput);
    var cogsCode = CompanyGlCodes.CostOfGoodsSoldFromMapping(comp?.GlCostOfGoodsSold);
    var inventoryCode = CompanyGlCodes.InventoryFromMapping(comp?.GlInventory);

    // A code with no matching account yields Guid.Empty rather than an error.
    var arId = await GetAccountId(arCode, ct);
    var revId = await GetAccountId(revCode, ct);
    var vatId = await GetAccountId(vatCode, ct);
    var cogsId = await GetAccountId(cogsCode, ct);
    var inventoryId = await GetAccountId(inventoryCode, ct);

    // Debits are revenue (subtotal), VAT and inventory (cost); credits are receivables (grand
    // total) and cost of goods sold. E.g. subtotal 100, VAT 15, cost 60: debits 100 + 15 + 60 =
    // 175, credits 115 + 60 = 175.
    var lineDebit = Math.Round(grandTotal + cogsTotal, 2, MidpointRounding.AwayFromZero);
    // The entry date keeps only the credit note's date part, labelled UTC without conversion. The
    // receivables line records, as negatives, the gross total of VAT-bearing lines and the total
    // VAT.
    var journal = new JournalEntryEntity
    {
      Id = Guid.NewGuid(),
      JournalNumber = cnNumber,
      Reference = BuildCreditNoteJournalReference(cmd.CustomerId, header.Id, cmd.OriginalInvoiceId),
      Memo = "Customer credit note " + cnNumber,
      EntryDateUtc = DateTime.SpecifyKind(cmd.CreditNoteDate.Date, DateTimeKind.Utc),
      TotalDebit = lineDebit,
      TotalCredit = lineDebit,
      Lines = new List<JournalEntryLineEntity>
      {
    new JournalEntryLineEntity { Id = Guid.NewGuid(), AccountId = revId, Description = "Credit note " + cnNumber + " — sales reversal", Debit = subTotal, Credit = 0m, TargetCode = cnNumber },
    new JournalEntryLineEntity { Id = Guid.NewGuid(), AccountId = arId, Description = "Credit note " + cnNumber + " — AR reduction", Debit = 0m, Credit = grandTotal, TargetCode = cnNumber, LineTotal = -lines.Where(x => x.VatAmount != 0m).Sum(x => x.LineTotal + x.VatAmount), TaxAmount = -vatTotal },
      }
    };

    // Zero-amount VAT and cost lines are never added; the two cost lines offset each other in the
    // totals.
    if (vatTotal != 0m) journal.Lines.Add(new JournalEntryLineEntity
    { Id = Guid.NewGuid(), AccountId = vatId, Description = "Credit note " + cnNumber + " — VAT reversal", Debit = vatTotal, Credit = 0m, TargetCode = cnNumber });

    if (cogsTotal != 0m)
    {
      journal.Lines.Add(new JournalEntryLineEntity
      {
        Id = Guid.NewGuid(),
        AccountId = cogsId,
        Description = "Credit note " + cnNumber + " — COGS reversal",
        Debit = 0m,
        Credit = cogsTotal,
        TargetCode = cnNumber,
      });
      journal.Lines.Add(new JournalEntryLineEntity
      {
        Id = Guid.NewGuid(),
        AccountId = inventoryId,
        Description = "Credit note " + cnNumber + " — inventory return",
        Debit = cogsTotal,
        Credit = 0m,
        TargetCode = cnNumber,
      });
    }

    _db.JournalEntries.Add(journal);

    // ── Mark original invoice as CREDITED only when this is a FULL credit ──
    if (cmd.OriginalInvoiceId.HasValue && cmd.OriginalInvoiceId.Value != Guid.Empty)
    {
      var origInv = await _db.Invoices
          .FirstOrDefaultAsync(i => i.Id == cmd.OriginalInvoiceId.Value, ct)
          .ConfigureAwait(false);
      // A partial credit leaves the invoice status unchanged, and a missing invoice is ignored.
      if (origInv != null && cmd.MarkInvoiceFullyCredited)
      {
        origInv.Status = "Credited";
        origInv.ModifiedOnUtc = DateTime.UtcNow;
      }
    }

    await _db.SaveChangesAsync(ct);
    return header.Id;
  }

  /// <summary>
  /// Builds an uppercased reference such as "CN|CUS:&lt;customer&gt;|CN:&lt;note&gt;", appending
  /// "|INV:&lt;invoice&gt;" only for a non-empty invoice id.
  /// </summary>
  internal static string BuildCreditNoteJournalReference(
      Guid customerId,
      Guid creditNoteId,
      Guid? originalInvoiceId)
  {
    var reference = $"CN|CUS:{customerId}|CN:{creditNoteId}".ToUpperInvariant();
    if (originalInvoiceId.HasValue && originalInvoiceId.Value != Guid.Empty)
    {
      reference += $"|INV:{originalInvoiceId.Value}".ToUpperInvariant();
    }

    return reference;
  }

  private async Task<Guid> GetAccountId(string code, CancellationToken ct)
    => (await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Code == code, ct))?.Id ?? Guid.Empty;
}
