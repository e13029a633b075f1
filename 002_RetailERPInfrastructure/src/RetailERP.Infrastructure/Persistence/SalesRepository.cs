/*
 * Reads and writes sale-type documents through an EF Core context: cash sales, tax invoices,
 * posted customer credit notes and sales orders. Read paths load rows without tracking and turn
 * them into SaleDto values, mostly through CreateRecord, which fills a record's widest constructor
 * by parameter name from an override dictionary and then from the entity's own properties. Write
 * paths only stage inserts, updates and removals in the shared context and never call
 * SaveChangesAsync, so the caller commits them. The sale and invoice creation paths first run
 * ApplySaleStockDecreaseAsync, which lowers product stock and stages stock movement rows, and
 * throws before the document is added if a product is missing or its stock would go below zero.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Companies;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Sales;
using System.Reflection;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Its only state is the injected context, so every staged change made here joins whatever unit of
/// work the caller later saves.
/// </summary>
public sealed class SalesRepository : ISalesRepository
{
    /// <summary>
    /// Shared by every method; tracked entities added or edited here stay pending in this context
    /// until the caller saves.
    /// </summary>
    private readonly RetailErpDbContext _db;

    public SalesRepository(RetailErpDbContext db)
    {
        // A null context fails at construction rather than on the first query.
        _db = db ?? throw new ArgumentNullException(nameof(db));
    }

    /// <summary>
    /// Merges cash sales and invoices into one list, leaving out credit notes.
    /// </summary>
    public async Task<IReadOnlyList<SaleDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await LoadSalesAndInvoicesAsync(includeCreditNotes: false, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same merge as GetAllAsync plus posted credit notes, which come through with negative
    /// amounts.
    /// </summary>
    public async Task<IReadOnlyList<SaleDto>> GetSalesRegisterDocumentsAsync(CancellationToken cancellationToken = default)
    {
        return await LoadSalesAndInvoicesAsync(includeCreditNotes: true, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs up to four separate queries and merges the rows in memory. The per-query ordering is
    /// replaced by the final sort on SaleUtc. For example, a sale created at 10:00, an invoice
    /// dated 09:00 and a credit note dated 11:00 come back as credit note, sale, invoice.
    /// </summary>
    private async Task<IReadOnlyList<SaleDto>> LoadSalesAndInvoicesAsync(bool includeCreditNotes, CancellationToken cancellationToken)
    {
        var sales = await _db.Sales
            .AsNoTracking()
            .OrderByDescending(s => s.CreatedUtc)
            .Include(s => s.Lines)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var invoices = await _db.Invoices
            .AsNoTracking()
            .OrderByDescending(i => i.InvoiceDate)
            .Include(i => i.Lines)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Stays null when credit notes are not wanted, and the merge below uses that null to skip
        // them.
        List<CustomerCreditNoteHeaderEntity>? creditNotes = null;
        if (includeCreditNotes)
        {
            // Only posted credit notes are read; unposted ones never reach the register.
            creditNotes = await _db.CustomerCreditNoteHeaders
                .AsNoTracking()
                .Where(cn => cn.IsPosted)
                .OrderByDescending(cn => cn.CreditNoteDate)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // Customer ids are gathered only from invoices and credit notes, because MapSaleDto takes
        // no customer. Guid.Empty is dropped and duplicates are removed, so the id list sent to
        // the database stays small.
        var customerIds = invoices.Select(i => i.CustomerId)
            .Concat(creditNotes?.Select(cn => cn.CustomerId) ?? Enumerable.Empty<Guid>())
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // With no ids the customer query is skipped and an empty dictionary is used instead.
        var customersById = customerIds.Count == 0
            ? new Dictionary<Guid, CustomerEntity>()
            : await _db.Customers
                .AsNoTracking()
                .Where(c => customerIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, cancellationToken)
                .ConfigureAwait(false);

        // Cash sales come first here, but their position in the result is set by the final sort.
        var result = sales.Select(MapSaleDto).ToList();
        result.AddRange(invoices.Select(i =>
        {
            // An unknown or empty customer id leaves customer null, so the mapper emits empty
            // customer code and name.
            customersById.TryGetValue(i.CustomerId, out var customer);
            return MapInvoiceAsSaleDto(i, customer);
        }));

        if (creditNotes is not null)
        {
            result.AddRange(creditNotes.Select(cn =>
            {
                // Same lookup as for invoices; a missing customer gives empty code and name.
                customersById.TryGetValue(cn.CustomerId, out var customer);
                return MapCreditNoteAsSaleDto(cn, customer);
            }));
        }

        // A single descending sort on SaleUtc interleaves all document kinds by date.
        return result
            .OrderByDescending(s => s.SaleUtc)
            .ToList();
    }

    /// <summary>
    /// Searches only the Sales table, so an invoice or credit note id returns null.
    /// </summary>
    public async Task<SaleDto?> GetByIdAsync(Guid saleId, CancellationToken cancellationToken = default)
    {
        var sale = await _db.Sales
            .AsNoTracking()
            .Include(s => s.Lines)
            .FirstOrDefaultAsync(s => s.Id == saleId, cancellationToken)
            .ConfigureAwait(false);

        // Null is returned when no sale has this id.
        return sale is null ? null : MapSaleDto(sale);
    }

    /// <summary>
    /// Results are paged after sorting by CreatedUtc, newest first.
    /// </summary>
    public async Task<IReadOnlyList<SaleDto>> GetSalesForCustomerAsync(Guid customerId, int skip, int take, CancellationToken cancellationToken = default)
    {
        // A negative skip is clamped to zero and a non-positive take becomes 50. For example, skip
        // -5 with take 0 returns the newest 50 sales.
        if (skip < 0) skip = 0;
        if (take <= 0) take = 50;

        // Skip and Take run after the ordering, so pages stay consistent across calls while no
        // rows are inserted.
        var sales = await _db.Sales
            .AsNoTracking()
            .Where(s => s.CustomerId == customerId)
            .OrderByDescending(s => s.CreatedUtc)
            .Skip(skip)
            .Take(take)
            .Include(s => s.Lines)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return sales.Select(MapSaleDto).ToList();
    }

    /// <summary>
    /// Returns sales for a customer within an optional UTC date range. Both bounds are optional.
    /// </summary>
    public async Task<IReadOnlyList<SaleDto>> GetSalesForCustomerAsync(Guid customerId, DateTime? fromUtc, DateTime? toUtc, int skip, int take, CancellationToken cancellationToken = default)
    {
        // Same paging defaults as the other overload: skip below zero becomes 0, and take of zero
        // or less becomes 50.
        if (skip < 0) skip = 0;
        if (take <= 0) take = 50;

        // Normalize range ordering defensively.
        if (fromUtc.HasValue && toUtc.HasValue && fromUtc.Value > toUtc.Value)
        {
            (fromUtc, toUtc) = (toUtc, fromUtc);
        }

        // Filters are added only for the bounds that have values; with neither bound this behaves
        // like the unranged overload.
        var baseQuery = _db.Sales.AsNoTracking().Where(s => s.CustomerId == customerId);

        // Both bounds are inclusive, so a sale created exactly at fromUtc or at toUtc is returned.
        if (fromUtc.HasValue)
            baseQuery = baseQuery.Where(s => s.CreatedUtc >= fromUtc.Value);

        if (toUtc.HasValue)
            baseQuery = baseQuery.Where(s => s.CreatedUtc <= toUtc.Value);

        var sales = await baseQuery
            .OrderByDescending(s => s.CreatedUtc)
            .Skip(skip)
            .Take(take)
            .Include(s => s.Lines)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return sales.Select(MapSaleDto).ToList();
    }

    /// <summary>
    /// Blank search text pages on the server. Any other text loads every sale with its lines, then
    /// filters and pages in memory.
    /// </summary>
    public async Task<IReadOnlyList<SaleDto>> SearchAsync(string? searchText, int skip, int take, CancellationToken cancellationToken = default)
    {
        if (skip < 0) skip = 0;
        if (take <= 0) take = 50;

        // Ordering and the Lines include are set once and shared by both branches.
        var query = _db.Sales
            .AsNoTracking()
            .OrderByDescending(s => s.CreatedUtc)
            .Include(s => s.Lines);

        if (string.IsNullOrWhiteSpace(searchText))
        {
            // Without a term, Skip and Take are sent to the database.
            var sales = await query.Skip(skip).Take(take).ToListAsync(cancellationToken).ConfigureAwait(false);
            return sales.Select(MapSaleDto).ToList();
        }

        // Surrounding whitespace is removed before matching, so a term of "  abc " matches "ABC".
        var term = searchText.Trim();

        // Filter after load to avoid hard-coupling to string properties on SaleEntity.
        var candidates = await query.ToListAsync(cancellationToken).ConfigureAwait(false);
        // Paging counts matching rows only, not loaded rows. For example, skip 10 with take 5
        // returns the 11th to 15th matches in CreatedUtc order.
        var filtered = candidates.Where(s => MatchesTerm(s, term)).Skip(skip).Take(take);

        return filtered.Select(MapSaleDto).ToList();
    }

    /// <summary>
    /// Builds a sale and its lines from the DTO, lowers stock, and stages the sale. The returned
    /// DTO comes from the unsaved entity.
    /// </summary>
    public async Task<SaleDto> CreateAsync(CreateSaleDto dto, CancellationToken cancellationToken = default)
    {
        // A null DTO throws before anything is staged.
        if (dto is null) throw new ArgumentNullException(nameof(dto));

        // Build entity defensively (avoid hard-coupling to exact property names).
        var sale = new SaleEntity
        {
            Id = Guid.NewGuid(),
            CreatedUtc = dto.SaleUtc != default ? dto.SaleUtc : DateTime.UtcNow
        };

        // Copy simple scalar properties (same name + compatible type)
        // IMPORTANT: Never copy the given CreateSaleDto.Id into the persisted SaleEntity.Id.
        CopyByName(dto, sale, excludedTargetPropertyNames: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            nameof(SaleEntity.Id),
            nameof(SaleEntity.CreatedUtc),
            nameof(CreateSaleDto.SaleUtc),
            nameof(CreateSaleDto.Lines),
        });

        // Copy lines if present
        var linesEnumerable = GetEnumerableProperty(dto, "Lines");
        // When the DTO has no readable Lines property, or its value is null, the sale gets no
        // lines, no stock change and no computed total.
        if (linesEnumerable is not null)
        {
            foreach (var ln in linesEnumerable)
            {
                // Null entries are skipped and do not stop the loop.
                if (ln is null) continue;

                // Each line gets a new id and is tied to the new sale before any DTO values are
                // copied, and the exclusion set keeps those two keys from being overwritten.
                var lineEntity = new SaleLineEntity
                {
                    Id = Guid.NewGuid(),
                    SaleId = sale.Id
                };

                // Copy simple line properties, but never copy CreateSaleLineDto.Id into SaleLineEntity.Id.
                CopyByName(ln, lineEntity, excludedTargetPropertyNames: new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    nameof(SaleLineEntity.Id),
                    nameof(SaleLineEntity.SaleId),
                });

                // If the line has a LineTotal property we can use it; otherwise compute from unit price * qty.
                if (lineEntity.LineTotal == 0m && lineEntity.UnitPrice != 0m && lineEntity.Quantity != 0m)
                    lineEntity.LineTotal = lineEntity.UnitPrice * lineEntity.Quantity;

                // A LineTotal of zero with a non-zero price and quantity is recomputed above. For
                // example, UnitPrice 12.50 and Quantity 4 give 50.00. A non-zero LineTotal
                // supplied by the caller is kept as given.
                sale.Lines.Add(lineEntity);
            }
        }

        // Ensure sale total if not provided
        if (sale.Total == 0m && sale.Lines.Count > 0)
            sale.Total = sale.Lines.Sum(l => l.LineTotal);

        // Stock is lowered before the sale is added, so an insufficient-stock exception leaves the
        // sale unstaged.
        if (sale.Lines.Count > 0)
        {
            // The movement reference "Sale:" plus the new sale id links each stock movement back
            // to this sale.
            await ApplySaleStockDecreaseAsync(
                    sale.Lines.Select(l => new StockSaleLine(l.ProductId, l.Quantity)),
                    sale.Id,
                    $"Sale:{sale.Id}",
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // The sale is staged only after the stock check has passed.
        await _db.Sales.AddAsync(sale, cancellationToken).ConfigureAwait(false);
        // Do NOT call SaveChangesAsync here. Caller is responsible for committing the operation.
        return MapSaleDto(sale);
    }

    /// <summary>
    /// Persists a tax invoice posted from cash sales with a compact line snapshot.
    /// </summary>
    public async Task<SaleDto> CreateAcceptedInvoiceAsync(CreateAcceptedInvoiceDto dto, CancellationToken cancellationToken = default)
    {
        // A null DTO or a blank invoice number throws before any stock or invoice change is
        // staged.
        if (dto is null) throw new ArgumentNullException(nameof(dto));
        if (string.IsNullOrWhiteSpace(dto.InvoiceNumber))
            throw new ArgumentException("InvoiceNumber is required.", nameof(dto));

        // The id is created up front so that the lines, the stock movements and the returned DTO
        // can all refer to it before saving.
        var invoiceId = Guid.NewGuid();
        // The company id is read from CompanySession, and the invoice and each of its lines are
        // stamped with the same value.
        var companyId = CompanySession.ActiveCompanyId;
        // A default InvoiceDateUtc falls back to the current UTC time.
        var invoiceDate = dto.InvoiceDateUtc == default ? DateTime.UtcNow : dto.InvoiceDateUtc;

        // The status is fixed to "Accepted". Blank reference and notes are stored as null, while
        // missing rep code and name become empty strings.
        var invoice = new InvoiceEntity
        {
            Id = invoiceId,
            InvoiceNumber = dto.InvoiceNumber.Trim(),
            CustomerId = dto.CustomerId,
            InvoiceDate = invoiceDate,
            Status = "Accepted",
            CompanyId = companyId,
            ReferenceNumber = string.IsNullOrWhiteSpace(dto.ReferenceNumber) ? null : dto.ReferenceNumber.Trim(),
            Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
            RepCode = dto.RepCode ?? string.Empty,
            RepName = dto.RepName ?? string.Empty,
            SourceSalesOrderId = dto.SourceSalesOrderId,
            SourceProformaInvoiceId = dto.SourceProformaInvoiceId,
            Subtotal = dto.Subtotal,
            TaxTotal = dto.TaxTotal,
            Total = dto.GrandTotal,
            CreatedOnUtc = DateTime.UtcNow
        };

        // The user id goes to the first writable Guid property found among these names; if none
        // exists the value is dropped without error.
        TrySetGuidProperty(invoice, dto.CreatedByUserId, "CreatedByUserId", "UserId", "SalesUserId");
        // Same rule for the user name, which is trimmed before it is stored.
        TrySetStringProperty(invoice, dto.CreatedByUserName, "CreatedByUserName", "Username", "UserName", "SalesUserName", "CreatedBy");

        // The counter advances only for lines that are actually added. For example, lines [A,
        // null, B] get numbers 1 and 2.
        var lineNumber = 1;
        foreach (var line in dto.Lines)
        {
            if (line is null)
                continue;

            // A zero LineTotal falls back to UnitPrice times Quantity. Discount is stored on the
            // line but does not enter this fallback.
            var lineTotal = line.LineTotal != 0m ? line.LineTotal : (line.UnitPrice * line.Quantity);

            invoice.Lines.Add(new InvoiceLineEntity
            {
                Id = Guid.NewGuid(),
                InvoiceId = invoiceId,
                CompanyId = companyId,
                ProductId = line.ProductId,
                ProductCode = line.Sku,
                Description = line.Description,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                Discount = line.Discount,
                LineTotal = lineTotal,
                LineNumber = lineNumber++
            });
        }

        // A zero GrandTotal is replaced by the sum of the line totals. For example, lines of 30
        // and 20 with GrandTotal 0 give a Total of 50.
        if (invoice.Total == 0m && invoice.Lines.Count > 0)
            invoice.Total = invoice.Lines.Sum(l => l.LineTotal);

        // A zero Subtotal then copies Total, so in the example above Subtotal also becomes 50.
        if (invoice.Subtotal == 0m)
            invoice.Subtotal = invoice.Total;

        // There is no line-count guard here because ApplySaleStockDecreaseAsync returns early when
        // no usable lines remain. The movement reference is the invoice number in upper case.
        await ApplySaleStockDecreaseAsync(
                invoice.Lines.Select(l => new StockSaleLine(l.ProductId, l.Quantity)),
                invoiceId,
                invoice.InvoiceNumber.Trim().ToUpperInvariant(),
                cancellationToken)
            .ConfigureAwait(false);

        // The invoice is staged only after stock has been lowered without error.
        await _db.Invoices.AddAsync(invoice, cancellationToken).ConfigureAwait(false);

        // No customer is passed, so the returned DTO has empty customer code and name even when
        // CustomerId is set.
        return MapInvoiceAsSaleDto(invoice, null);
    }

    /// <summary>
    /// The sales order number is the upsert key. An existing order is overwritten and its lines
    /// replaced, unless the order is Converted.
    /// </summary>
    public async Task<SalesOrderDto> UpsertAcceptedSalesOrderAsync(UpsertAcceptedSalesOrderDto dto, CancellationToken cancellationToken = default)
    {
        if (dto is null) throw new ArgumentNullException(nameof(dto));

        // The number is trimmed and upper-cased before lookup and storage, so " so-1 " and "SO-1"
        // refer to the same order.
        var docNo = dto.SalesOrderNumber.Trim().ToUpperInvariant();
        var orderDate = dto.OrderDateUtc == default ? DateTime.UtcNow : dto.OrderDateUtc;
        var companyId = CompanySession.ActiveCompanyId;

        // This query is tracked, so edits made below to an existing order are saved when the
        // caller commits.
        var existing = await _db.SalesOrders.FirstOrDefaultAsync(s => s.SalesOrderNumber == docNo, cancellationToken).ConfigureAwait(false);
        SalesOrderEntity entity;
        if (existing is null)
        {
            entity = new SalesOrderEntity
            {
                Id = Guid.NewGuid(),
                SalesOrderNumber = docNo,
                CreatedUtc = orderDate,
                CustomerId = dto.CustomerId,
                CompanyId = companyId,
                Status = "Accepted",
                Subtotal = dto.Subtotal,
                TaxTotal = dto.TaxTotal,
                GrandTotal = dto.GrandTotal,
                Reference = string.IsNullOrWhiteSpace(dto.Reference) ? null : dto.Reference.Trim(),
                Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim(),
                RepCode = dto.RepCode,
                RepName = dto.RepName
            };
            // A new order is staged together with its header values.
            await _db.SalesOrders.AddAsync(entity, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            entity = existing;
            // An order whose status is "Converted" cannot be amended, and the exception is raised
            // before any field is changed.
            if (entity.Status == "Converted")
                throw new InvalidOperationException($"Sales Order {entity.SalesOrderNumber} is {entity.Status} and cannot be amended.");
            entity.CreatedUtc = orderDate;
            entity.CustomerId = dto.CustomerId;
            // An existing company id is kept; only an empty one is filled from the session.
            if (entity.CompanyId == Guid.Empty)
                entity.CompanyId = companyId;
            // Amending resets the status to "Accepted" whatever it was before, other than
            // Converted.
            entity.Status = "Accepted";
            entity.Subtotal = dto.Subtotal;
            entity.TaxTotal = dto.TaxTotal;
            entity.GrandTotal = dto.GrandTotal;
            entity.Reference = string.IsNullOrWhiteSpace(dto.Reference) ? null : dto.Reference.Trim();
            entity.Notes = string.IsNullOrWhiteSpace(dto.Notes) ? null : dto.Notes.Trim();
            entity.RepCode = dto.RepCode;
            entity.RepName = dto.RepName;

            // ExecuteDeleteAsync sends its delete to the database immediately, outside the change
            // tracker, so the old lines are gone before the caller saves the new ones.
            await _db.SalesOrderLines
                .Where(x => x.SalesOrderId == entity.Id)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        // The lines from the DTO are added for both new and existing orders, and null entries are
        // skipped.
        foreach (var line in dto.Lines)
        {
            if (line is null) continue;

            await _db.SalesOrderLines.AddAsync(new SalesOrderLineEntity
            {
                Id = Guid.NewGuid(),
                SalesOrderId = entity.Id,
                CompanyId = companyId,
                ProductId = line.ProductId,
                Sku = line.Sku,
                Description = line.Description,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                Discount = line.Discount,
                Tax = line.Tax,
                TotalExcl = line.TotalExcl,
                LineTotal = line.LineTotal
            }, cancellationToken).ConfigureAwait(false);
        }

        // The returned values are those now held on the entity, including the normalised number.
        return new SalesOrderDto(entity.Id, entity.SalesOrderNumber, entity.CustomerId, entity.CreatedUtc, entity.Subtotal, entity.TaxTotal, entity.GrandTotal, entity.Status);
    }

    /// <summary>
    /// Returns true when a sales order with the given number exists (case-insensitive).
    /// </summary>
    public async Task<bool> SalesOrderNumberExistsExactAsync(string salesOrderNumber, CancellationToken cancellationToken = default)
    {
        // A blank number is reported as not existing, without a query.
        if (string.IsNullOrWhiteSpace(salesOrderNumber))
            return false;

        // Upper-casing matches how UpsertAcceptedSalesOrderAsync stores numbers.
        var number = salesOrderNumber.Trim().ToUpperInvariant();

        return await _db.SalesOrders
            .AsNoTracking()
            .AnyAsync(s => s.SalesOrderNumber == number, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Despite the method name this is a prefix test. For example, "INV-10" returns true when
    /// "INV-100" exists.
    /// </summary>
    public async Task<bool> InvoiceNumberExistsAsync(string invoiceNumberPrefix, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(invoiceNumberPrefix))
            return false;

        // Only whitespace is trimmed; the case of the prefix is left as given.
        var prefix = invoiceNumberPrefix.Trim();
        return await _db.Invoices
            .AsNoTracking()
            .AnyAsync(i => i.InvoiceNumber.StartsWith(prefix), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Blank input returns false without a query.
    /// </summary>
    public async Task<bool> InvoiceNumberExistsExactAsync(string invoiceNumber, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(invoiceNumber))
            return false;

        var number = invoiceNumber.Trim();

        // Exact match (case-sensitive intent; server collation may be case-insensitive, but this is a best effort guard).
        return await _db.Invoices
            .AsNoTracking()
            .AnyAsync(i => i.InvoiceNumber == number, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Blank input returns an empty array without a query.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetInvoiceNumbersWithPrefixAsync(string prefix, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            return Array.Empty<string>();

        var normalized = prefix.Trim();

        // Server-side prefix filter so unrelated rows are never loaded into memory.
        return await _db.Invoices
            .AsNoTracking()
            .Where(i => i.InvoiceNumber.StartsWith(normalized))
            .Select(i => i.InvoiceNumber)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The sale is loaded tracked together with its lines so that Remove can stage the deletion.
    /// Returns false when no sale has this id.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid saleId, CancellationToken cancellationToken = default)
    {
        var sale = await _db.Sales
            .Include(s => s.Lines)
            .FirstOrDefaultAsync(s => s.Id == saleId, cancellationToken)
            .ConfigureAwait(false);

        if (sale is null) return false;

        _db.Sales.Remove(sale);
        // Do NOT call SaveChangesAsync here.
        return true;
    }

    #region Mapping helpers

    /// <summary>
    /// Subtotal is taken from the sale's Total and tax is fixed at zero. For example, a Total of
    /// 115 gives Subtotal 115, TaxTotal 0 and GrandTotal 115.
    /// </summary>
    private static SaleDto MapSaleDto(SaleEntity sale)
    {
        // Lines are mapped once and passed under both "Lines" and "SaleLines", so whichever name
        // the constructor uses receives them. All other parameters are filled from matching sale
        // properties.
        var lines = sale.Lines.Select(MapSaleLineDto).ToList();

        // Compute totals defensively
        var subtotal = sale.Total;
        var taxTotal = 0m;
        var grandTotal = subtotal + taxTotal;

        return CreateRecord<SaleDto>(
            new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Lines"] = lines,
                ["SaleLines"] = lines,

                ["SaleUtc"] = sale.CreatedUtc,
                ["Subtotal"] = subtotal,
                ["TaxTotal"] = taxTotal,
                ["GrandTotal"] = grandTotal,

                ["Status"] = "Posted",
            },
            sale);
    }

    /// <summary>
    /// Lines are sorted by LineNumber. The dictionary renames invoice fields to the DTO's names,
    /// and the remaining parameters are filled from invoice properties with matching names.
    /// </summary>
    private static SaleDto MapInvoiceAsSaleDto(InvoiceEntity invoice, CustomerEntity? customer)
    {
        var lines = invoice.Lines
            .OrderBy(l => l.LineNumber)
            .Select(MapInvoiceLineDto)
            .ToList();

        return CreateRecord<SaleDto>(
            new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["SaleNumber"] = invoice.InvoiceNumber,
                ["SaleUtc"] = invoice.InvoiceDate,
                ["GrandTotal"] = invoice.Total,
                ["TaxTotal"] = invoice.TaxTotal,
                ["Subtotal"] = invoice.Subtotal,
                ["Status"] = invoice.Status,
                ["RepCode"] = invoice.RepCode,
                ["RepName"] = invoice.RepName,
                ["Reference"] = invoice.ReferenceNumber ?? string.Empty,
                ["CustomerCode"] = customer?.CustomerCode ?? string.Empty,
                ["CustomerName"] = customer?.DisplayName ?? string.Empty,
                ["Lines"] = lines
            },
            invoice);
    }

    /// <summary>
    /// Builds the DTO directly rather than by reflection. It has no lines, its status is
    /// "CreditNote", and the reason goes into the last argument.
    /// </summary>
    private static SaleDto MapCreditNoteAsSaleDto(CustomerCreditNoteHeaderEntity creditNote, CustomerEntity? customer)
    {
        // Every amount is forced negative through -Math.Abs, so a SubTotal of either 100 or -100
        // becomes -100, and credit notes reduce register totals.
        return new SaleDto(
            creditNote.Id,
            creditNote.CreditNoteNumber,
            creditNote.CustomerId,
            creditNote.CreditNoteDate,
            Array.Empty<SaleLineDto>(),
            -Math.Abs(creditNote.SubTotal),
            -Math.Abs(creditNote.VatAmount),
            -Math.Abs(creditNote.TotalAmount),
            "CreditNote",
            customer?.CustomerCode ?? string.Empty,
            customer?.DisplayName ?? string.Empty,
            string.Empty,
            string.Empty,
            creditNote.Reason ?? string.Empty);
    }

    /// <summary>
    /// Maps by position; the ProductCode field supplies the DTO's second argument.
    /// </summary>
    private static SaleLineDto MapInvoiceLineDto(InvoiceLineEntity line)
    {
        return new SaleLineDto(
            line.ProductId,
            line.ProductCode,
            line.Description,
            line.Quantity,
            line.UnitPrice,
            line.LineTotal);
    }

    /// <summary>
    /// No overrides are passed, so every constructor parameter comes from a same-named line
    /// property or from DefaultFor.
    /// </summary>
    private static SaleLineDto MapSaleLineDto(SaleLineEntity line)
    {
        return CreateRecord<SaleLineDto>(null, line);
    }

    /// <summary>
    /// Matching is a case-insensitive substring test. The named header properties are checked
    /// first, then the three named line properties, then every public string property of the sale.
    /// </summary>
    private static bool MatchesTerm(SaleEntity sale, string term)
    {
        // Header
        if (Contains(sale, "ReceiptNumber", term)) return true;
        if (Contains(sale, "InvoiceNumber", term)) return true;
        if (Contains(sale, "Reference", term)) return true;
        if (Contains(sale, "Notes", term)) return true;

        // Lines
        foreach (var l in sale.Lines)
        {
            // Line properties are checked only by these three names; other string fields on a line
            // are never searched.
            if (Contains(l, "Sku", term)) return true;
            if (Contains(l, "ProductName", term)) return true;
            if (Contains(l, "Description", term)) return true;
        }

        // Any string property in sale
        foreach (var p in sale.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead && p.PropertyType == typeof(string)))
        {
            var val = p.GetValue(sale) as string;
            if (!string.IsNullOrWhiteSpace(val) && val.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A missing or unreadable property, or a null or blank value, counts as no match rather than
    /// an error.
    /// </summary>
    private static bool Contains(object obj, string propertyName, string term)
    {
        var p = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (p is null || !p.CanRead) return false;
        var val = p.GetValue(obj) as string;
        if (string.IsNullOrWhiteSpace(val)) return false;
        return val.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Creates a record instance by inspecting constructors, mapping parameters by name from either extraByName or matching properties from source.
    /// Falls back to default values for value types or empty collections for IReadOnlyList<T>.
    /// </summary>
    private static T CreateRecord<T>(IDictionary<string, object?>? extraByName, object? source)
    {
        // A type with no public constructor throws, because it cannot be built.
        var ctors = typeof(T).GetConstructors(BindingFlags.Instance | BindingFlags.Public);
        if (ctors.Length == 0)
            throw new InvalidOperationException($"No public constructor found for {typeof(T).Name}.");

        // Prefer the constructor with most parameters (primary ctor for records)
        var ctor = ctors.OrderByDescending(c => c.GetParameters().Length).First();
        // When several constructors share the largest parameter count, the first in the ordering
        // is used.
        var pars = ctor.GetParameters();
        var args = new object?[pars.Length];

        for (int i = 0; i < pars.Length; i++)
        {
            var p = pars[i];
            object? value = null;

            // From extra dictionary
            if (extraByName is not null && extraByName.TryGetValue(p.Name ?? string.Empty, out var extraVal))
            {
                value = Coerce(extraVal, p.ParameterType);
                args[i] = value;
                continue;
            }

            // From source by property name
            var propVal = GetPropertyValue(source, p.Name);
            if (propVal is not null)
            {
                value = Coerce(propVal, p.ParameterType);
                args[i] = value;
                continue;
            }

            // Fallbacks
            args[i] = DefaultFor(p.ParameterType);
        }

        // Every argument has been coerced or defaulted, so the constructor receives a full
        // argument array.
        return (T)ctor.Invoke(args);
    }

    /// <summary>
    /// Returns null for a blank name, a null object, or a missing or unreadable property. The name
    /// match ignores case.
    /// </summary>
    internal static object? GetPropertyValue(object? obj, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var p = obj?.GetType().GetProperty(name!, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (p is null || !p.CanRead) return null;
        return p.GetValue(obj);
    }

    /// <summary>
    /// Checks run in this order: null gives the type's default, an assignable value passes through,
    /// any enumerable becomes a List for an IReadOnlyList target, then Convert.ChangeType is tried.
    /// For example, int 5 for a decimal parameter becomes 5m.
    /// </summary>
    private static object? Coerce(object? value, Type targetType)
    {
        // A nullable target also gets DefaultFor's value, so a Guid? parameter receives Guid.Empty
        // rather than null.
        if (value is null) return DefaultFor(targetType);

        var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // Direct assignable
        if (underlying.IsInstanceOfType(value))
            return value;

        // IReadOnlyList<T> from IEnumerable<T>
        if (underlying.IsGenericType && underlying.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
        {
            var elemType = underlying.GetGenericArguments()[0];
            if (value is System.Collections.IEnumerable enumerable)
            {
                var listType = typeof(List<>).MakeGenericType(elemType);
                // Elements are added without conversion, so each one must already fit the list's
                // element type.
                var list = (System.Collections.IList)Activator.CreateInstance(listType)!;
                foreach (var it in enumerable) list.Add(it);
                return list;
            }
        }

        // Numeric conversions
        try
        {
            // A failed conversion is caught and replaced by the type's default, so mapping never
            // throws here.
            return Convert.ChangeType(value, underlying);
        }
        catch
        {
            // last resort: default
            return DefaultFor(targetType);
        }
    }

    /// <summary>
    /// Gives the value used when nothing else is supplied. Strings become empty, and DateTime
    /// becomes the current UTC time rather than MinValue.
    /// </summary>
    private static object? DefaultFor(Type t)
    {
        var underlying = Nullable.GetUnderlyingType(t) ?? t;

        if (underlying == typeof(string)) return string.Empty;
        if (underlying == typeof(Guid)) return Guid.Empty;
        if (underlying == typeof(DateTime)) return DateTime.UtcNow;
        if (underlying == typeof(bool)) return false;
        if (underlying == typeof(decimal)) return 0m;
        if (underlying == typeof(int)) return 0;
        if (underlying == typeof(long)) return 0L;

        // Other value types get their zero value through Activator.
        if (underlying.IsValueType) return Activator.CreateInstance(underlying);

        // A read-only list parameter gets an empty List of the element type, so DTOs never receive
        // a null collection.
        if (underlying.IsGenericType && underlying.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
        {
            var elem = underlying.GetGenericArguments()[0];
            return Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
        }

        // Any other reference type gets null.
        return null;
    }

    /// <summary>
    /// Returns the enumerable of objects for a property like "Lines". If not found, returns null.
    /// </summary>
    internal static IEnumerable<object?>? GetEnumerableProperty(object obj, string propertyName)
    {
        // The property name match ignores case, and a missing or unreadable property returns null.
        var p = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        if (p is null || !p.CanRead) return null;
        var val = p.GetValue(obj);
        if (val is null) return null;
        // A string is excluded because it is itself an enumerable of characters.
        if (val is string) return null; // strings are not collections we want

        if (val is System.Collections.IEnumerable e)
        {
            // Items are copied into a new list, so later changes to the source collection do not
            // change the returned list.
            var list = new List<object?>();
            foreach (var it in e) list.Add(it);
            return list;
        }

        return null;
    }

    /// <summary>
    /// Copies simple scalar properties from one object to another when both have a property with the same name (case-insensitive)
    /// and the types are assignable (allowing for nullable and conversions where necessary).
    /// </summary>
    internal static void CopyByName(
        object source,
        object target,
        ISet<string>? excludedTargetPropertyNames = null)
    {
        // Target properties are keyed by name ignoring case, so a source "saleNumber" fills a
        // target "SaleNumber".
        var sourceProps = source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead);
        var targetProps = target.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanWrite).ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        foreach (var sProp in sourceProps)
        {
            if (!targetProps.TryGetValue(sProp.Name, out var tProp)) continue;
            // Exclusions are checked against the target property's name, with whatever comparer
            // the caller gave the set.
            if (excludedTargetPropertyNames is not null && excludedTargetPropertyNames.Contains(tProp.Name))
                continue;

            var value = sProp.GetValue(source);
            // A null source value clears reference and Nullable targets but leaves non-nullable
            // value types unchanged.
            if (value is null)
            {
                // Allow clearing nullable/reference target properties, but never try to "null" non-nullable value types.
                if (!tProp.PropertyType.IsValueType || Nullable.GetUnderlyingType(tProp.PropertyType) is not null)
                    tProp.SetValue(target, null);
                continue;
            }

            var targetType = Nullable.GetUnderlyingType(tProp.PropertyType) ?? tProp.PropertyType;
            var valueType = value.GetType();

            // Assignable values are set directly; all others go through Convert.ChangeType.
            if (targetType.IsAssignableFrom(valueType))
            {
                tProp.SetValue(target, value);
                continue;
            }

            // Conversion attempt for value types
            try
            {
                // A failed conversion skips that property without error, so the target keeps its
                // prior value.
                var converted = Convert.ChangeType(value, targetType);
                tProp.SetValue(target, converted);
            }
            catch
            {
                // skip
            }
        }
    }

    /// <summary>
    /// Lowers stock for every stock-tracked product on the lines and stages one movement per line.
    /// Checks run line by line, so a throw on a later line leaves changes for earlier lines already
    /// staged in the context.
    /// </summary>
    private async Task ApplySaleStockDecreaseAsync(
        IEnumerable<StockSaleLine> lines,
        Guid referenceId,
        string movementReference,
        CancellationToken cancellationToken)
    {
        // Lines with an empty product id or a quantity of zero or less are ignored and have no
        // stock effect.
        var saleLines = lines
            .Where(l => l.ProductId != Guid.Empty && l.Quantity > 0m)
            .ToList();

        if (saleLines.Count == 0)
            return;

        var productIds = saleLines
            .Select(l => l.ProductId)
            .Distinct()
            .ToList();

        // Products are loaded tracked so that the stock change is saved when the caller commits.
        var products = await _db.Products
            .Where(p => productIds.Contains(p.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var byId = products.ToDictionary(p => p.Id);

        // One timestamp is shared by all movements from the same call.
        var nowUtc = DateTime.UtcNow;

        foreach (var line in saleLines)
        {
            // Any listed product that is not found aborts posting with an exception.
            if (!byId.TryGetValue(line.ProductId, out var product))
                throw new InvalidOperationException($"Cannot post sale: Product not found for ProductId={line.ProductId}.");

            // Only stock-tracked products (Class == 1) affect stock.
            if (product.Class != 1)
                continue;

            // For example, stock 5 with quantity 3 gives a balance of 2 and a movement of -3,
            // while quantity 7 gives -2 and throws.
            var balanceBefore = product.StockQuantity;
            var balanceAfter = balanceBefore - line.Quantity;

            if (balanceAfter < 0m)
                throw new InvalidOperationException(
                    $"Insufficient stock for ProductId={line.ProductId}. " +
                    $"Current={balanceBefore:0.##}, Required={line.Quantity:0.##}, Result={balanceAfter:0.##}.");

            // The new balance is written through ProductStockQuantity.Set rather than assigned
            // directly.
            ProductStockQuantity.Set(product, balanceAfter);

            var movement = new StockMovementEntity
            {
                Id = Guid.NewGuid(),
                ProductId = line.ProductId,
                MovementDate = nowUtc,
                MovementType = "Sale",
                QuantityChange = -line.Quantity,
                UnitCost = 0m,
                TotalCost = 0m,
                BalanceAfter = balanceAfter,
                Reason = "Sale",
                Reference = movementReference,
                Notes = $"Sale line for product {line.ProductId} ({referenceId})",
                CreatedBy = null,
                CreatedUtc = nowUtc
            };

            // Each movement records a cost of zero, the balance after the change, and the caller's
            // reference.
            await _db.StockMovements.AddAsync(movement, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Does nothing for a null or empty Guid. Otherwise the first writable property of exact type
    /// Guid found among the names gets the value, and the remaining names are left unchanged.
    /// </summary>
    private static void TrySetGuidProperty(object target, Guid? value, params string[] propertyNames)
    {
        if (!value.HasValue || value.Value == Guid.Empty)
            return;

        foreach (var name in propertyNames)
        {
            var prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanWrite || prop.PropertyType != typeof(Guid))
                continue;

            prop.SetValue(target, value.Value);
            return;
        }
    }

    /// <summary>
    /// Does nothing for a blank value. Otherwise the first writable string property found among the
    /// names gets the trimmed value.
    /// </summary>
    private static void TrySetStringProperty(object target, string? value, params string[] propertyNames)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        foreach (var name in propertyNames)
        {
            var prop = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanWrite || prop.PropertyType != typeof(string))
                continue;

            prop.SetValue(target, value.Trim());
            return;
        }
    }

    /// <summary>
    /// A product id and quantity pair is the common input that sales and invoice lines are
    /// projected into before the stock update.
    /// </summary>
    private sealed record StockSaleLine(Guid ProductId, decimal Quantity);

    #endregion
}
