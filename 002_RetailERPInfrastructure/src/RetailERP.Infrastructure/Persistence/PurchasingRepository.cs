/*
 * Records and reads purchasing data through an Entity Framework Core context: supplier payment
 * allocations, purchase orders and their lines, GRV headers, lines and stock movements, plus
 * read-only listings, details and a purchase register. The write methods only add or change
 * entities in the context and never call SaveChanges, so several calls can be combined and then
 * saved together. Purchase order lines, receipt marking and GRV lines and movements check the
 * change tracker's Local view before the database, so they work on a header created earlier in the
 * same context before it is saved. Purchase order status goes from Open to Received or Cancelled,
 * guarded by EnsurePoIsReceivable and CancelPurchaseOrderAsync. Outstanding supplier invoices are
 * computed by SupplierOutstandingCalculator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Abstractions.Services;
using RetailERP.Application.Dtos;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;

namespace RetailERP.Infrastructure.Persistence
{
    /// <summary>
    /// Every method works on the one injected context, so entities staged by one call are visible
    /// to later calls through the same instance.
    /// </summary>
    public sealed class PurchasingRepository : IPurchasingRepository
    {
        /// <summary>
        /// Shared unit of work: all Add calls and status changes land here and are persisted only
        /// when the context is saved.
        /// </summary>
        private readonly RetailErpDbContext _db;
        /// <summary>
        /// Optional; only CreateGrvAsync reads it, to fill CreatedBy, which stays null when no
        /// accessor was supplied.
        /// </summary>
        private readonly ICurrentUserAccessor? _currentUser;

        /// <summary>
        /// The user accessor defaults to null, so the repository can be built with just a context.
        /// </summary>
        public PurchasingRepository(RetailErpDbContext db, ICurrentUserAccessor? currentUser = null)
        {
            // A null context fails at construction instead of at the first query.
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _currentUser = currentUser;
        }

        // ---- Use consolidated logic from SupplierOutstandingCalculator ----
        public async Task<IReadOnlyList<SupplierOutstandingInvoiceDto>> GetSupplierOutstandingInvoicesAsync(
            string supplierCode,
            DateTime? asOfUtc = null,
            CancellationToken ct = default)
        {
            // A blank code returns an empty list rather than throwing, so callers can pass
            // unvalidated input.
            if (string.IsNullOrWhiteSpace(supplierCode))
                return Array.Empty<SupplierOutstandingInvoiceDto>();

            // The code is trimmed and upper-cased, and the query upper-cases the stored code, so "
            // ab01 " matches a stored "Ab01".
            var normalizedSupplierCode = supplierCode.Trim().ToUpperInvariant();

            // Get supplier ID
            var supplier = await _db.Set<SupplierEntity>()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.SupplierCode != null &&
                    x.SupplierCode.ToUpper() == normalizedSupplierCode, ct)
                .ConfigureAwait(false);

            // An unknown supplier also gives an empty list, so the caller can't tell "no supplier"
            // from "nothing outstanding".
            if (supplier is null)
                return Array.Empty<SupplierOutstandingInvoiceDto>();

            // RE-USE THE CRITICAL LOGIC: Call the Calculator with correct mode
            // For payments, use Payment mode (DocumentDate or DueDate)
            return await SupplierOutstandingCalculator.GetForSupplierAsync(
                _db,
                supplier.Id,
                supplier.SupplierCode,
                supplier.PaymentTermsDays,
                SupplierOutstandingMode.Payment, // Critical: Use Payment mode
                asOfUtc,
                ct).ConfigureAwait(false);
        }
        // ---------------------------------------------------------------------

        // ---- Proper allocation logic with reference ----
        public async Task RecordSupplierPaymentAllocationAsync(
            string supplierCode,
            DateTime paymentDateUtc,
            string? paymentReference,
            PaymentMethod paymentMethod,
            IReadOnlyList<SupplierPaymentAllocationDto> allocations,
            CancellationToken ct = default)
        {
            // Unlike the outstanding-invoice lookup, a blank supplier code here is an error,
            // because allocations would have no owner.
            if (string.IsNullOrWhiteSpace(supplierCode))
                throw new ArgumentException("Supplier code is required.", nameof(supplierCode));

            // A null or empty allocation list is a no-op: no supplier lookup and no rows.
            if (allocations is null || allocations.Count == 0)
                return;

            // Same normalisation as the outstanding lookup, so a supplier listed there is found
            // here too.
            var normalizedSupplierCode = supplierCode.Trim().ToUpperInvariant();

            // Find supplier
            var supplier = await _db.Set<SupplierEntity>()
                .FirstOrDefaultAsync(x => x.SupplierCode != null &&
                    x.SupplierCode.ToUpper() == normalizedSupplierCode, ct)
                .ConfigureAwait(false);

            // An unknown supplier throws, and no allocation rows are added for that call.
            if (supplier is null)
                throw new InvalidOperationException("Supplier not found: " + supplierCode);

            // Generate reference if not provided
            var actualPaymentDate = paymentDateUtc == default ? DateTime.UtcNow : paymentDateUtc;
            // One reference is chosen for the whole call, so every allocation row of this payment
            // shares it. When none is given, a new GUID in "N" format (32 hex digits, no hyphens)
            // is used. A default payment date is likewise replaced by the current UTC time.
            var actualReference = string.IsNullOrWhiteSpace(paymentReference)
                ? Guid.NewGuid().ToString("N")
                : paymentReference.Trim();

            // Each surviving allocation becomes its own row linking one invoice to this payment.
            foreach (var allocation in allocations)
            {
                // Allocations without an invoice id are skipped silently.
                if (allocation.InvoiceId == Guid.Empty)
                    continue;

                // A row is kept when either amount is positive. For example, PaidAmount 0 with
                // DiscountAmount 5 is recorded, while PaidAmount 0 with DiscountAmount 0 is
                // dropped.
                if (allocation.PaidAmount <= 0 && allocation.DiscountAmount <= 0)
                    continue;

                // PaymentMethod is stored as the enum member's name via ToString, not its numeric
                // value.
                var entity = new SupplierPaymentAllocationEntity
                {
                    Id = Guid.NewGuid(),
                    SupplierId = supplier.Id,
                    InvoiceId = allocation.InvoiceId,
                    InvoiceNumber = allocation.InvoiceNumber,
                    PaymentDateUtc = actualPaymentDate,
                    PaymentReference = actualReference,
                    PaymentMethod = paymentMethod.ToString(),
                    PaidAmount = allocation.PaidAmount,
                    DiscountAmount = allocation.DiscountAmount,
                    CreatedUtc = DateTime.UtcNow
                };

                // Only staged in the context; the rows reach the database when the caller saves.
                _db.Set<SupplierPaymentAllocationEntity>().Add(entity);
            }

            // Nothing is awaited before this, so the method completes synchronously after the
            // supplier lookup.
            await Task.CompletedTask;
        }
        // ---------------------------------------------------------------------

        //  ---- Create PO with proper entity ----
        public async Task<Guid> CreatePurchaseOrderAsync(
            string purchaseOrderNumber,
            string supplierCode,
            DateTime orderDateUtc,
            string? notes,
            CancellationToken ct = default)
        {
            // Both the order number and the supplier code must be non-blank before any query runs.
            if (string.IsNullOrWhiteSpace(purchaseOrderNumber))
                throw new ArgumentException("Purchase order number is required.", nameof(purchaseOrderNumber));

            if (string.IsNullOrWhiteSpace(supplierCode))
                throw new ArgumentException("Supplier code is required.", nameof(supplierCode));

            // Numbers are stored upper-cased and trimmed, so "po-7 " and "PO-7" count as the same
            // order number.
            var normalizedPoNumber = purchaseOrderNumber.Trim().ToUpperInvariant();

            // The duplicate check runs against the database using the normalised number.
            var exists = await _db.Set<PurchaseOrderEntity>()
                .AsNoTracking()
                .AnyAsync(x => x.PurchaseOrderNumber == normalizedPoNumber, ct)
                .ConfigureAwait(false);

            // A duplicate throws before any entity is added, leaving the context unchanged.
            if (exists)
                throw new InvalidOperationException("Purchase order number already exists: " + normalizedPoNumber);

            // The id is generated here rather than by the database, so it can be returned and used
            // for lines before saving.
            var id = Guid.NewGuid();

            // New orders start as "Open", the state EnsurePoIsReceivable accepts. Blank notes
            // become an empty string, and the supplier code is normalised like the order number.
            var entity = new PurchaseOrderEntity
            {
                Id = id,
                PurchaseOrderNumber = normalizedPoNumber,
                SupplierCode = supplierCode.Trim().ToUpperInvariant(),
                OrderDateUtc = orderDateUtc,
                Status = "Open",
                Notes = string.IsNullOrWhiteSpace(notes) ? string.Empty : notes.Trim(),
                CreatedUtc = DateTime.UtcNow
            };

            // Staged only; AddPurchaseOrderLineAsync and MarkPurchaseOrderReceivedAsync find it
            // through the Local view until it is saved.
            _db.Set<PurchaseOrderEntity>().Add(entity);

            // Completes synchronously; the await only satisfies the async signature.
            await Task.CompletedTask;
            return id;
        }

        // ---- Add PO line ----
        public async Task<Guid> AddPurchaseOrderLineAsync(
            Guid purchaseOrderId,
            string productSku,
            decimal quantity,
            decimal unitCost,
            string? notes,
            CancellationToken ct = default)
        {
            // Argument checks run before any lookup, so invalid input throws ArgumentException
            // even for an unknown order.
            if (purchaseOrderId == Guid.Empty)
                throw new ArgumentException("PurchaseOrderId cannot be empty.", nameof(purchaseOrderId));

            if (string.IsNullOrWhiteSpace(productSku))
                throw new ArgumentException("Product SKU is required.", nameof(productSku));

            // Quantity must be strictly positive, but a unit cost of zero is accepted.
            if (quantity <= 0)
                throw new ArgumentException("Quantity must be > 0.", nameof(quantity));

            if (unitCost < 0)
                throw new ArgumentException("UnitCost cannot be negative.", nameof(unitCost));

            // Check if PO is locally tracked first
            var local = _db.Set<PurchaseOrderEntity>().Local.FirstOrDefault(x => x.Id == purchaseOrderId);
            // A match in the Local view means the order was already loaded or newly added in this
            // context. A database query would not return an added but unsaved order.
            if (local is not null)
            {
                // Lines can't be added to a cancelled or already received order.
                EnsurePoIsReceivable(local);
            }
            else
            {
                // This is a tracked query, so the loaded order joins the context and later Local
                // lookups find it.
                var po = await _db.Set<PurchaseOrderEntity>()
                    .FirstOrDefaultAsync(x => x.Id == purchaseOrderId, ct)
                    .ConfigureAwait(false);

                // A missing order throws before any line is staged.
                if (po is null)
                    throw new InvalidOperationException($"Purchase order not found: {purchaseOrderId}");

                // Applies the same status rule as the locally tracked path.
                EnsurePoIsReceivable(po);
            }

            // As with orders, the line id is created client-side and returned before saving.
            var id = Guid.NewGuid();

            // The SKU is upper-cased so it lines up with the SKU join in
            // GetPurchaseOrderDetailsAsync. A null note becomes an empty string, but whitespace
            // notes are kept as given.
            var entity = new PurchaseOrderLineEntity
            {
                Id = id,
                PurchaseOrderId = purchaseOrderId,
                ProductSku = productSku.Trim().ToUpperInvariant(),
                Quantity = quantity,
                UnitCost = unitCost,
                Notes = notes ?? string.Empty
            };

            // Staged only; the line is not linked to the order through a navigation, just by
            // PurchaseOrderId.
            _db.Set<PurchaseOrderLineEntity>().Add(entity);

            await Task.CompletedTask;
            // Returns the generated line id.
            return id;
        }

        // ---- Cancel PO ----
        public async Task CancelPurchaseOrderAsync(
            Guid purchaseOrderId,
            CancellationToken ct = default)
        {
            // Only the database is queried here, so an order that is only added and not yet saved
            // is not found and throws.
            var entity = await _db.Set<PurchaseOrderEntity>()
                .FirstOrDefaultAsync(x => x.Id == purchaseOrderId, ct)
                .ConfigureAwait(false);

            // An unknown id, including Guid.Empty, throws here.
            if (entity is null)
                throw new InvalidOperationException($"Purchase order not found: {purchaseOrderId}");

            // Received is final: a received order can't be cancelled.
            if (string.Equals(entity.Status, "Received", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cannot cancel a received purchase order.");

            // Cancelling an already cancelled order does nothing, so repeated calls succeed. Any
            // other status, such as "Open", becomes "Cancelled".
            if (!string.Equals(entity.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
                entity.Status = "Cancelled";
        }

        // ---- Mark PO as received ----
        public async Task MarkPurchaseOrderReceivedAsync(
            Guid purchaseOrderId,
            CancellationToken ct = default)
        {
            // Guid.Empty is rejected up front, before the Local view or the database is checked.
            if (purchaseOrderId == Guid.Empty)
                throw new ArgumentException("PurchaseOrderId cannot be empty.", nameof(purchaseOrderId));

            // Check if PO is locally tracked first
            var local = _db.Set<PurchaseOrderEntity>().Local.FirstOrDefault(x => x.Id == purchaseOrderId);
            // A tracked order is handled without any database query, which also covers orders
            // created in this context and not yet saved.
            if (local is not null)
            {
                // Throws for cancelled or already received orders, so only the first receipt
                // succeeds and a second call fails.
                EnsurePoIsReceivable(local);

                // After the guard the status is never "Received", so this always moves the order
                // to "Received".
                if (!string.Equals(local.Status, "Received", StringComparison.OrdinalIgnoreCase))
                    local.Status = "Received";

                // Returns early so the database path below is not taken for a tracked order.
                await Task.CompletedTask;
                return;
            }

            // Tracked query: the status change below is picked up by the change tracker and saved
            // with the context.
            var po = await _db.Set<PurchaseOrderEntity>()
                .FirstOrDefaultAsync(x => x.Id == purchaseOrderId, ct)
                .ConfigureAwait(false);

            // An order missing from both the Local view and the database throws.
            if (po is null)
                throw new InvalidOperationException($"Purchase order not found: {purchaseOrderId}");

            // Same single-receipt rule as the tracked path.
            EnsurePoIsReceivable(po);

            // The tracked entity's status is changed in memory; persistence happens when the
            // context is saved.
            if (!string.Equals(po.Status, "Received", StringComparison.OrdinalIgnoreCase))
                po.Status = "Received";
        }

        // ---- Search purchase orders ----
        public async Task<IReadOnlyList<Guid>> SearchPurchaseOrdersAsync(
            string? searchText,
            int skip,
            int take,
            CancellationToken ct = default)
        {
            // Bad paging values are corrected instead of rejected: a negative skip becomes 0, and
            // a take of zero or less becomes 20.
            if (skip < 0) skip = 0;
            // For example, skip -5 with take 0 returns the first 20 ids.
            if (take <= 0) take = 20;

            // Blank search text means no filter. Otherwise it is trimmed and upper-cased before
            // matching.
            searchText = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim().ToUpperInvariant();

            // Start with base query
            var query = _db.Set<PurchaseOrderEntity>()
                .AsNoTracking();

            // Apply search filter if provided
            if (searchText is not null)
            {
                // A row matches when the text is a substring of any one of the four fields.
                query = query.Where(x =>
                    x.PurchaseOrderNumber.Contains(searchText) ||
                    x.SupplierCode.Contains(searchText) ||
                    x.Status.Contains(searchText) ||
                    x.Notes.Contains(searchText));
            }

            // Results are newest order date first, with CreatedUtc breaking ties so paging stays
            // in a fixed order. Only ids are returned.
            return await query
                .OrderByDescending(x => x.OrderDateUtc)
                .ThenByDescending(x => x.CreatedUtc)
                .Skip(skip)
                .Take(take)
                .Select(x => x.Id)
                .ToListAsync(ct)
                .ConfigureAwait(false);
        }
        // ---------------------------------------------------------------------

        // ---- PO listing/details (for UI) ----
        public async Task<IReadOnlyList<PurchaseOrderListItemDto>> SearchPurchaseOrdersListAsync(
            string? searchText,
            int skip,
            int take,
            CancellationToken ct = default)
        {
            // Same paging defaults as SearchPurchaseOrdersAsync.
            if (skip < 0) skip = 0;
            if (take <= 0) take = 20;

            // Same text normalisation as SearchPurchaseOrdersAsync.
            searchText = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim().ToUpperInvariant();

            // A left join on supplier code, so orders whose code has no matching supplier still
            // appear.
            var query =
                from po in _db.Set<PurchaseOrderEntity>().AsNoTracking()
                join supplier in _db.Set<SupplierEntity>().AsNoTracking()
                    on po.SupplierCode equals supplier.SupplierCode into supplierGroup
                from supplier in supplierGroup.DefaultIfEmpty()
                select new
                {
                    // The projection is composed into a single query, so filtering, sorting and
                    // paging below run in the database.
                    po.Id,
                    po.PurchaseOrderNumber,
                    po.OrderDateUtc,
                    po.Status,
                    po.Notes,
                    po.SupplierCode,
                    SupplierName = supplier != null ? supplier.DisplayName : po.SupplierCode
                };

            // Unlike the id search, this filter also matches on supplier name.
            if (searchText is not null)
            {
                // When no supplier matched the join, SupplierName holds the supplier code, so the
                // code is searched twice.
                query = query.Where(x =>
                    x.PurchaseOrderNumber.Contains(searchText) ||
                    x.SupplierCode.Contains(searchText) ||
                    x.SupplierName.Contains(searchText) ||
                    x.Status.Contains(searchText) ||
                    x.Notes.Contains(searchText));
            }

            // Ties on order date are broken by order number, descending. Blank notes are returned
            // as null rather than empty.
            return await query
                .OrderByDescending(x => x.OrderDateUtc)
                .ThenByDescending(x => x.PurchaseOrderNumber)
                .Skip(skip)
                .Take(take)
                .Select(x => new PurchaseOrderListItemDto(
                    x.Id,
                    x.PurchaseOrderNumber,
                    x.OrderDateUtc,
                    x.SupplierName,
                    x.Status,
                    string.IsNullOrWhiteSpace(x.Notes) ? null : x.Notes,
                    x.SupplierCode))
                .ToListAsync(ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null for an unknown id instead of throwing.
        /// </summary>
        public async Task<PurchaseOrderDetailsDto?> GetPurchaseOrderDetailsAsync(
            Guid purchaseOrderId,
            CancellationToken ct = default)
        {
            // Read-only: neither the header nor the lines are tracked, so changes to the returned
            // data are never saved.
            var po = await _db.Set<PurchaseOrderEntity>()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == purchaseOrderId, ct)
                .ConfigureAwait(false);

            // Lines are only queried once the header is known to exist.
            if (po is null)
                return null;

            // A left join from lines to products on SKU. A line whose SKU has no product gets
            // Guid.Empty as its product id. Its description is the line note when present,
            // otherwise the product name, otherwise the SKU. For example, a note of "  " with no
            // matching product yields the SKU.
            var lines = await _db.Set<PurchaseOrderLineEntity>()
                .AsNoTracking()
                .Where(x => x.PurchaseOrderId == purchaseOrderId)
                .GroupJoin(
                    _db.Set<ProductEntity>().AsNoTracking(),
                    line => line.ProductSku,
                    product => product.Sku,
                    (line, products) => new { line, products })
                .SelectMany(
                    x => x.products.DefaultIfEmpty(),
                    (x, product) => new { x.line, product })
                .Select(x => new PurchaseOrderLineDto(
                    x.product != null ? x.product.Id : Guid.Empty,
                    x.line.ProductSku,
                    x.line.Quantity,
                    x.line.UnitCost,
                    string.IsNullOrWhiteSpace(x.line.Notes)
                        ? (x.product != null ? x.product.Name : x.line.ProductSku)
                        : x.line.Notes))
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // A null supplier code becomes an empty string in the returned details.
            var supplierCode = po.SupplierCode ?? string.Empty;

            // The details carry supplier code, date, notes and lines.
            return new PurchaseOrderDetailsDto(
                po.Id,
                supplierCode,
                po.OrderDateUtc,
                po.Notes,
                lines);
        }
        // ---------------------------------------------------------------------

        // ---- GRV creation ----
        public async Task<Guid> CreateGrvAsync(
            Guid supplierId,
            DateTime grvDateUtc,
            string? reference,
            DateTime? dueDateUtc = null,
            CancellationToken ct = default)
        {
            // Only the supplier id is checked; its existence is not verified here.
            if (supplierId == Guid.Empty)
                throw new ArgumentException("SupplierId is required.", nameof(supplierId));

            // The header id is created client-side so lines and stock movements can reference it
            // before saving.
            var id = Guid.NewGuid();
            // A blank reference is stored as null rather than as whitespace.
            var cleanedReference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
            // The cleaned reference is passed in, so a supplied reference doubles as the GRV
            // number.
            var grvNumber = BuildGrvNumber(cleanedReference, grvDateUtc);

            // The due date keeps only its date part, dropping the time of day. CreatedBy comes
            // from the current user when an accessor was provided.
            var entity = new GrvHeaderEntity
            {
                Id = id,
                SupplierId = supplierId,
                Date = grvDateUtc,
                Reference = cleanedReference,
                GrvNumber = grvNumber,
                DueDate = dueDateUtc?.Date,
                CreatedAt = DateTime.UtcNow,
                CreatedBy = _currentUser?.UserName
            };

            // Staged only; AddGrvLineAsync and AddGrvStockMovementAsync find it through the Local
            // view before it is saved.
            _db.Set<GrvHeaderEntity>().Add(entity);

            // Completes synchronously; the await only satisfies the async signature.
            await Task.CompletedTask;
            // Returns the generated header id.
            return id;
        }

        /// <summary>
        /// The cost figures are stored exactly as passed. None is derived from another here, and
        /// only negative values are rejected.
        /// </summary>
        public async Task<Guid> AddGrvLineAsync(
            Guid grvId,
            Guid productId,
            decimal quantity,
            decimal costExVat,
            decimal vatAmount,
            decimal costInclVat,
            decimal lineTotal,
            CancellationToken ct = default)
        {
            // All argument checks run before the header lookup.
            if (grvId == Guid.Empty)
                throw new ArgumentException("GrvId cannot be empty.", nameof(grvId));

            if (productId == Guid.Empty)
                throw new ArgumentException("ProductId cannot be empty.", nameof(productId));

            // Quantity must be strictly positive, while every amount may be zero.
            if (quantity <= 0)
                throw new ArgumentException("Quantity must be > 0.", nameof(quantity));

            if (costExVat < 0)
                throw new ArgumentException("CostExVat cannot be negative.", nameof(costExVat));

            if (vatAmount < 0)
                throw new ArgumentException("VatAmount cannot be negative.", nameof(vatAmount));

            if (costInclVat < 0)
                throw new ArgumentException("CostInclVat cannot be negative.", nameof(costInclVat));

            if (lineTotal < 0)
                throw new ArgumentException("LineTotal cannot be negative.", nameof(lineTotal));

            // A header in the Local view, for example one just created by CreateGrvAsync, needs no
            // database query.
            var localGrv = _db.Set<GrvHeaderEntity>().Local.FirstOrDefault(x => x.Id == grvId);
            if (localGrv is null)
            {
                // This query only proves the header exists; its result is not otherwise used.
                var grv = await _db.Set<GrvHeaderEntity>()
                    .FirstOrDefaultAsync(x => x.Id == grvId, ct)
                    .ConfigureAwait(false);

                // A header missing from both the Local view and the database throws, and no line
                // is staged.
                if (grv is null)
                    throw new InvalidOperationException($"GRV not found: {grvId}");
            }

            // The line id is generated client-side and returned.
            var id = Guid.NewGuid();

            // GetPurchaseRegisterAsync later multiplies CostExVat and VatAmount by Quantity and
            // takes LineTotal as stored.
            var entity = new GrvLineEntity
            {
                Id = id,
                GrvHeaderId = grvId,
                ProductId = productId,
                Quantity = quantity,
                CostExVat = costExVat,
                VatAmount = vatAmount,
                CostInclVat = costInclVat,
                LineTotal = lineTotal
            };

            // Staged only; persisted when the context is saved.
            _db.Set<GrvLineEntity>().Add(entity);

            // Completes synchronously; the await only satisfies the async signature.
            await Task.CompletedTask;
            // Returns the generated line id.
            return id;
        }

        /// <summary>
        /// Records one inbound stock movement per call for a product received on a GRV.
        /// </summary>
        public async Task<Guid> AddGrvStockMovementAsync(
            Guid grvId,
            Guid productId,
            decimal quantity,
            decimal costExVat,
            decimal costInclVat,
            string? reference,
            CancellationToken ct = default)
        {
            // Uses the same argument checks as AddGrvLineAsync, apart from the VAT and line-total
            // values this method doesn't take.
            if (grvId == Guid.Empty)
                throw new ArgumentException("GrvId cannot be empty.", nameof(grvId));

            if (productId == Guid.Empty)
                throw new ArgumentException("ProductId cannot be empty.", nameof(productId));

            // The quantity is stored as a positive QuantityChange, so GRV movements always
            // increase stock.
            if (quantity <= 0)
                throw new ArgumentException("Quantity must be > 0.", nameof(quantity));

            if (costExVat < 0)
                throw new ArgumentException("CostExVat cannot be negative.", nameof(costExVat));

            if (costInclVat < 0)
                throw new ArgumentException("CostInclVat cannot be negative.", nameof(costInclVat));

            // Same header existence check as AddGrvLineAsync: Local view first, then the database.
            var localGrv = _db.Set<GrvHeaderEntity>().Local.FirstOrDefault(x => x.Id == grvId);
            if (localGrv is null)
            {
                // This query only proves the header exists; its result is not otherwise used.
                var grv = await _db.Set<GrvHeaderEntity>()
                    .FirstOrDefaultAsync(x => x.Id == grvId, ct)
                    .ConfigureAwait(false);

                // A missing header throws, and no movement is staged.
                if (grv is null)
                    throw new InvalidOperationException($"GRV not found: {grvId}");
            }

            // The movement id is generated client-side and returned. Its unit cost is the
            // VAT-inclusive cost, so TotalCost is quantity times costInclVat; for example, 4 units
            // at 11.50 give 46.00. The movement date is the current UTC time, not the GRV date. A
            // blank reference falls back to the GRV id as a string.
            var id = Guid.NewGuid();

            // Add stock movement for GRV
            var entity = new StockMovementEntity
            {
                Id = id,
                ProductId = productId,
                MovementDate = DateTime.UtcNow,
                MovementType = "GRV",
                QuantityChange = quantity,
                // Use costInclVat as the unit cost.
                UnitCost = costInclVat,
                TotalCost = quantity * costInclVat,
                BalanceAfter = 0,
                Reason = "Goods Received Voucher",
                Reference = string.IsNullOrWhiteSpace(reference) ? grvId.ToString() : reference.Trim(),
                Notes = null,
                CreatedBy = null,
                CreatedUtc = DateTime.UtcNow
            };

            // Staged only; persisted when the context is saved.
            _db.Set<StockMovementEntity>().Add(entity);

            // Completes synchronously; the await only satisfies the async signature.
            await Task.CompletedTask;
            // Returns the generated movement id.
            return id;
        }
        // ---------------------------------------------------------------------

        // ---- Purchase register ----
        public async Task<IReadOnlyList<PurchaseRegisterRowDto>> GetPurchaseRegisterAsync(
            DateTime? fromUtc,
            DateTime? toUtc,
            string? supplierCode,
            string? reference,
            CancellationToken ct = default)
        {
            // Inner joins, so a GRV line is reported only when its header, supplier and product
            // all exist. Both date bounds are inclusive. The supplier and reference filters match
            // substrings of the text exactly as passed, without trimming or upper-casing. A null
            // or blank filter disables that condition.
            var innerQuery =
                from grvHeader in _db.Set<GrvHeaderEntity>().AsNoTracking()
                join grvLine in _db.Set<GrvLineEntity>().AsNoTracking()
                    on grvHeader.Id equals grvLine.GrvHeaderId
                join supplier in _db.Set<SupplierEntity>().AsNoTracking()
                    on grvHeader.SupplierId equals supplier.Id
                join product in _db.Set<ProductEntity>().AsNoTracking()
                    on grvLine.ProductId equals product.Id
                where fromUtc == null || grvHeader.Date >= fromUtc
                where toUtc == null || grvHeader.Date <= toUtc
                where string.IsNullOrWhiteSpace(supplierCode) ||
                      supplier.SupplierCode.Contains(supplierCode)
                where string.IsNullOrWhiteSpace(reference) ||
                      (grvHeader.Reference != null && grvHeader.Reference.Contains(reference))
                select new
                {
                    // One row per GRV line. Subtotal and VAT are per-unit amounts times quantity,
                    // while LineTotal is taken as stored. For example, quantity 3 with CostExVat
                    // 10 and VatAmount 1.5 gives Subtotal 30 and Vat 4.5.
                    Date = grvHeader.Date,
                    Reference = grvHeader.Reference,
                    SupplierCode = supplier.SupplierCode,
                    SupplierName = supplier.DisplayName,
                    Description = product.Name,
                    Subtotal = grvLine.CostExVat * grvLine.Quantity,
                    Vat = grvLine.VatAmount * grvLine.Quantity,
                    LineTotal = grvLine.LineTotal
                };

            // Sorted by date, then supplier code, then reference, so all lines of one GRV sit
            // together. Filtering and sorting run in the database, and the full result is loaded
            // with no paging.
            var rows = await innerQuery
                .OrderBy(x => x.Date)
                .ThenBy(x => x.SupplierCode)
                .ThenBy(x => x.Reference)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // Maps the loaded rows into DTOs in memory, keeping the database order.
            return rows
                .Select(x => new PurchaseRegisterRowDto(
                    x.Date,
                    x.Reference,
                    x.SupplierCode,
                    x.SupplierName,
                    x.Description,
                    x.Subtotal,
                    x.Vat,
                    x.LineTotal))
                .ToList();
        }
        // ---------------------------------------------------------------------

        private static void EnsurePoIsReceivable(PurchaseOrderEntity po)
        {
            // Status is trimmed and compared ignoring case, so a null status counts as receivable
            // and " received " counts as received.
            var status = (po.Status ?? string.Empty).Trim();

            // Both terminal states throw, so only orders in some other status, such as "Open",
            // pass.
            if (string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Cannot receive into a cancelled purchase order.");

            // Enforce single receipt
            if (string.Equals(status, "Received", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("This purchase order is already received.");
        }

        // ---------------------------------------------------------------------
        // GRV number generation (human readable, shown in UI instead of GUID)
        // ---------------------------------------------------------------------

        private static string BuildGrvNumber(string? reference, DateTime grvDateUtc)
        {
            // If caller supplied a clean reference, reuse it as the GRV number.
            if (!string.IsNullOrWhiteSpace(reference))
                return reference!.Trim();

            // Otherwise generate a deterministic, sortable GRV number from the date.
            var dt = grvDateUtc == default ? DateTime.UtcNow : grvDateUtc;
            // The timestamp is formatted with the invariant culture, so the result is 14 digits
            // regardless of locale, and later timestamps sort after earlier ones as plain text.
            var stamp = dt.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);

            // The result is "GRV" followed by the 14-digit timestamp, 17 characters in all.
            return "GRV" + stamp;
        }
    }
}
