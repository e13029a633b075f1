/*
 * Reads and writes product rows through an EF Core context and turns them into ProductDto records,
 * storing free-text fields as trimmed upper case. Most property access goes through reflection
 * helpers (TrySet, CopyByName and the Get readers) that match names ignoring case and skip
 * properties the entity lacks or values that will not convert, so the same code runs against
 * differing column sets. Reads use no-tracking queries ordered by Id, while create, update,
 * delete, goods receipt and category creation only stage changes on the shared context, leaving
 * SaveChanges to the caller. Receiving goods raises stock, can replace costs and, when a markup is
 * stored and the price is not overridden, recomputes sell prices from company VAT settings through
 * the pricing calculator. Category names are read by a raw SQL query on the context's own
 * connection.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Products;
using RetailERP.Application.Companies;
using RetailERP.Application.Pricing;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RetailERP.Infrastructure.Persistence
{
    /// <summary>
    /// EF Core implementation for products.
    /// 
    /// Repository contract (interface remains unchanged):
    /// - Keep GetAllAsync()
    /// - Normalize searchText + add optional paging overload
    /// - Guard inputs (dto/productId)
    /// - Keep query shape (IQueryable + AsNoTracking)
    /// - Preserve Guid ordering for deterministic paging
    /// 
    /// This repository only handles persistence. VAT/pricing decisions belong to the UI/application layer.
    /// </summary>
    public sealed class ProductRepository : IProductRepository
    {
        /// <summary>
        /// The one context shared by every method; entities loaded tracked by UpdateAsync,
        /// DeleteAsync and ApplyGrvStockIncreaseAsync carry their edits until the caller saves.
        /// </summary>
        private readonly RetailErpDbContext _db;

        public ProductRepository(RetailErpDbContext db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Loads the whole product table in Id order and maps each row in memory; there is no
        /// paging, so the result is as large as the table.
        /// </summary>
        public async Task<IReadOnlyList<ProductDto>> GetAllAsync(
            CancellationToken cancellationToken = default)
        {
            var query = _db.Products
                .AsNoTracking()
                .OrderBy(p => p.Id);

            var entities = await query.ToListAsync(cancellationToken).ConfigureAwait(false);
            return entities.Select(MapToDto).ToList();
        }

        public async Task<ProductDto?> GetByIdAsync(
            Guid productId,
            CancellationToken cancellationToken = default)
        {
            // Untracked read, so changes to the returned DTO never reach the database.
            var entity = await _db.Products
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken)
                .ConfigureAwait(false);

            // An unknown Id gives null rather than an exception.
            return entity is null ? null : MapToDto(entity);
        }

        public async Task<ProductDto?> GetBySkuAsync(
            string sku,
            CancellationToken cancellationToken = default)
        {
            // A null, empty or whitespace-only SKU returns null without running a query.
            if (string.IsNullOrWhiteSpace(sku))
                return null;

            // CreateAsync and UpdateAsync store SKUs through NormalizeUpper, so the lookup applies
            // the same transform: " ab-1 " becomes "AB-1" and must then equal the stored column
            // exactly.
            var normalizedSku = NormalizeUpper(sku);

            var entity = await _db.Products
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Sku == normalizedSku, cancellationToken)
                .ConfigureAwait(false);

            return entity is null ? null : MapToDto(entity);
        }

        /// <summary>
        /// Convenience overload that forwards to the paged version.
        /// </summary>
        public Task<IReadOnlyList<ProductDto>> SearchAsync(
            string? searchText,
            CancellationToken cancellationToken = default)
        {
            // default page: first 50 matches
            return SearchAsync(searchText, skip: 0, take: 50, cancellationToken);
        }

        public async Task<IReadOnlyList<ProductDto>> SearchAsync(
            string? searchText,
            int skip,
            int take,
            CancellationToken cancellationToken = default)
        {
            // Bad paging values are corrected rather than rejected: skip -5 and take 0 become skip
            // 0 and take 50.
            if (skip < 0) skip = 0;
            if (take <= 0) take = 50;

            // Ordering by the Guid key keeps page boundaries stable between calls, though it is
            // not creation order.
            var query = _db.Products
                .AsNoTracking()
                .OrderBy(p => p.Id);

            // Without a term, Skip and Take run in the database and only one page of rows is
            // fetched.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                var all = await query.Skip(skip).Take(take).ToListAsync(cancellationToken).ConfigureAwait(false);
                return all.Select(MapToDto).ToList();
            }

            // The term is trimmed but keeps its case; MatchesTerm compares ignoring case.
            var term = searchText.Trim();

            // Keeping this flexible during model changes.
            var entities = await query
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
                
            // With a term, every product row has been loaded and is filtered in memory by
            // reflection; Skip and Take apply to the filtered list, so skip 50 take 50 returns
            // matches 51 to 100 in Id order.
            var filtered = entities
                .Where(e => MatchesTerm(e, term))
                .Skip(skip)
                .Take(take)
                .ToList();

            return filtered.Select(MapToDto).ToList();
        }

        /// <summary>
        /// Builds a new entity, stages it on the context and returns its DTO; nothing is saved
        /// here.
        /// </summary>
        public async Task<ProductDto> CreateAsync(
            CreateProductDto dto,
            CancellationToken cancellationToken = default)
        {
            if (dto is null) throw new ArgumentNullException(nameof(dto));

            // Keep this repository tolerant: do not assume specific property names.
            // Prefer mapping by convention (same property names) so Stage 2 doesn't become a domain migration.
            var entity = new ProductEntity();
            // The key is generated here, before the property copy runs.
            TrySet(entity, "Id", Guid.NewGuid());

            // Copies every same-named dto property first; the explicit TrySet calls below run
            // afterwards and overwrite those copies with normalized or derived values, so they
            // must stay after this line.
            CopyByName(dto, entity, excludedTargetPropertyNames: null);

            // If Infrastructure owns the ProductCategory table mapping, resolve CategoryId -> Category name.
            var categoryName = await ResolveCategoryNameAsync(dto.CategoryId, cancellationToken).ConfigureAwait(false);
            
            // Normalize free-text inputs (UI no longer converts)
            var normalizedSku = NormalizeUpper(dto.Sku);
            var normalizedName = NormalizeUpper(dto.Name);
            var normalizedBarcode = NormalizeUpper(dto.Barcode);
            var normalizedDescription = NormalizeUpper(dto.Description);
            // The category text comes from the name looked up by CategoryId, not from the caller;
            // an empty CategoryId or a missing row gives null.
            var normalizedCategory = NormalizeUpper(categoryName);

            // Normalize classification (0 stays 0; any other value becomes 1)
            var normalizedClass = NormalizeClass(dto.Class);

            // Each TrySet does nothing if the entity has no such property or the value cannot be
            // converted, so an absent column never stops creation.
            TrySet(entity, "Sku", normalizedSku);
            TrySet(entity, "Name", normalizedName);
            TrySet(entity, "Barcode", normalizedBarcode);
            TrySet(entity, "Description", normalizedDescription);
            TrySet(entity, "IsActive", dto.IsActive);
            TrySet(entity, "CategoryId", dto.CategoryId);
            TrySet(entity, "Category", normalizedCategory);
            // Class and Match receive the same 0/1 value, e.g. dto.Class 7 stores 1 in both.
            TrySet(entity, "Class", normalizedClass);
            // Backward-compat: if your DB still has the legacy [Match] column AND it is NOT NULL,
            // keep it populated. If Match still exists but is NULLable with a default, safe to keep too.
            TrySet(entity, "Match", normalizedClass);
            TrySet(entity, "VatApplicable", dto.VatApplicable);
            TrySet(entity, "CostExVat", dto.CostExVat);
            TrySet(entity, "CostInclVat", dto.CostInclVat);
            TrySet(entity, "MarkupPercent", dto.MarkupPercent);
            TrySet(entity, "SellExVat", dto.SellExVat);
            TrySet(entity, "SellInclVat", dto.SellInclVat);
            TrySet(entity, "SellPriceOverridden", dto.SellPriceOverridden);
            // The legacy Price column is derived from the dto's sell and cost fields through the
            // shared resolver rather than supplied by the caller.
            TrySet(entity, "Price", ProductPriceResolver.SyncLegacyPrice(dto.SellInclVat, dto.SellExVat, dto.CostInclVat, dto.CostExVat));
            // New products start with zero in both stock columns; stock only rises later through
            // ApplyGrvStockIncreaseAsync.
            TrySet(entity, "StockOnHand", 0m);
            TrySet(entity, "StockQuantity", 0m);
            TrySet(entity, "CreatedUtc", DateTime.UtcNow);
            // If UpdatedUtc is a non-nullable DateTime, TrySet with null writes nothing and the
            // default value stays.
            TrySet(entity, "UpdatedUtc", null);

            // AddAsync only stages the insert; the returned DTO is built from the unsaved entity.
            await _db.Products.AddAsync(entity, cancellationToken).ConfigureAwait(false);

            // Caller controls SaveChanges (same pattern used by other repositories).
            return MapToDto(entity);
        }

        /// <summary>
        /// Loads the product tracked so the caller's SaveChanges detects the edits; returns null
        /// when no product has that Id.
        /// </summary>
        public async Task<ProductDto?> UpdateAsync(
            Guid productId,
            UpdateProductDto dto,
            CancellationToken cancellationToken = default)
        {
            if (dto is null) throw new ArgumentNullException(nameof(dto));

            // No AsNoTracking here, because the change tracker has to see the writes below.
            var entity = await _db.Products
                .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken)
                .ConfigureAwait(false);

            if (entity is null)
                return null;

            // IMPORTANT: Never allow callers to replace the primary key.
            CopyByName(dto, entity, excludedTargetPropertyNames: new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Id" });

            // If Infrastructure owns category name, ignore/overwrite it. CategoryId is the source of truth.
            var categoryName = await ResolveCategoryNameAsync(dto.CategoryId, cancellationToken).ConfigureAwait(false);

            // Normalize free-text inputs (UI no longer converts)
            TrySet(entity, "Sku", NormalizeUpper(dto.Sku));
            TrySet(entity, "Name", NormalizeUpper(dto.Name));
            TrySet(entity, "Barcode", NormalizeUpper(dto.Barcode));
            TrySet(entity, "Description", NormalizeUpper(dto.Description));
            TrySet(entity, "IsActive", dto.IsActive);

            // Ensure foreign key + denormalized category name stay consistent
            TrySet(entity, "CategoryId", dto.CategoryId);
            // The category name is refreshed from CategoryId on every update, so a renamed
            // category is picked up and an empty CategoryId sets the name to null.
            TrySet(entity, "Category", NormalizeUpper(categoryName));

            // Normalize classification (0 stays 0; any other value becomes 1)
            var normalizedClass = NormalizeClass(dto.Class);
            TrySet(entity, "Class", normalizedClass);
            TrySet(entity, "Match", normalizedClass);
            TrySet(entity, "VatApplicable", dto.VatApplicable);
            TrySet(entity, "CostExVat", dto.CostExVat);
            TrySet(entity, "CostInclVat", dto.CostInclVat);
            TrySet(entity, "MarkupPercent", dto.MarkupPercent);
            TrySet(entity, "SellExVat", dto.SellExVat);
            TrySet(entity, "SellInclVat", dto.SellInclVat);
            TrySet(entity, "SellPriceOverridden", dto.SellPriceOverridden);
            // Same legacy-price derivation as CreateAsync, so Price follows the incoming sell and
            // cost values.
            TrySet(entity, "Price", ProductPriceResolver.SyncLegacyPrice(dto.SellInclVat, dto.SellExVat, dto.CostInclVat, dto.CostExVat));
            // Stock and CreatedUtc are not among the explicit writes, so they keep their stored
            // values unless CopyByName copied a same-named dto property.
            TrySet(entity, "UpdatedUtc", DateTime.UtcNow);

            // The DTO reflects the tracked entity before any save.
            return MapToDto(entity);
        }

        /// <summary>
        /// Returns false for an unknown Id; otherwise marks the row for deletion, which takes
        /// effect only when the caller saves.
        /// </summary>
        public async Task<bool> DeleteAsync(
            Guid productId,
            CancellationToken cancellationToken = default)
        {
            var entity = await _db.Products
                .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken)
                .ConfigureAwait(false);

            if (entity is null)
                return false;

            _db.Products.Remove(entity);
            return true;
        }

        /// <summary>
        /// Runs as an existence query without loading the entity.
        /// </summary>
        public async Task<bool> ExistsAsync(
            Guid productId,
            CancellationToken cancellationToken = default)
        {
            return await _db.Products
                .AsNoTracking()
                .AnyAsync(p => p.Id == productId, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Adds a goods-received quantity to a product's stock; every guard below returns silently,
        /// so the caller gets no signal when nothing changed.
        /// </summary>
        public async Task ApplyGrvStockIncreaseAsync(
            Guid productId,
            decimal quantity,
            decimal? costExVat = null,
            decimal? costInclVat = null,
            CancellationToken cancellationToken = default)
        {
            if (productId == Guid.Empty)
                return;

            // Zero or negative quantities are ignored, so this method never lowers stock.
            if (quantity <= 0m)
                return;

            var entity = await _db.Products
                .FirstOrDefaultAsync(p => p.Id == productId, cancellationToken)
                .ConfigureAwait(false);

            // Next, class is read from Class, then Match, then defaults to 1; a product whose
            // class normalizes to 0 gets no stock or cost change.
            if (entity is null)
                return;

            // Only class 1 products carry their stock on the product itself.
            if (NormalizeClass(GetInt(entity, "Class", GetInt(entity, "Match", 1))) != 1)
                return;

            // Current stock prefers StockQuantity, then StockOnHand, then 0, the same order
            // MapToDto uses.
            decimal current = GetNullableDecimal(entity, "StockQuantity")
                ?? GetNullableDecimal(entity, "StockOnHand")
                ?? 0m;

            // keep stock non-negative baseline for controlled workflow
            if (current < 0m)
                current = 0m;

            // Example: a stored -2 is first raised to 0, then quantity 3.12345 gives 3.12345,
            // which rounds to 3.1235 at four decimals.
            decimal updated = current + quantity;
            updated = decimal.Round(updated, 4, MidpointRounding.AwayFromZero);

            // Support both legacy and renamed stock property/column names when present.
            TrySet(entity, "StockQuantity", updated);
            // Both stock columns get the same total, so either name reads the same value
            // afterwards.
            TrySet(entity, "StockOnHand", updated);

            // Optional inbound cost update from GRV (tax-controlled through UI/service logic)
            if (costExVat.HasValue && costExVat.Value > 0m)
                TrySet(entity, "CostExVat", decimal.Round(costExVat.Value, 2, MidpointRounding.AwayFromZero));

            // Costs are replaced only by positive values, rounded to two decimals (10.005 becomes
            // 10.01); null or zero keeps the stored cost. They are written before the
            // recalculation so the new sell price uses the received cost.
            if (costInclVat.HasValue && costInclVat.Value > 0m)
                TrySet(entity, "CostInclVat", decimal.Round(costInclVat.Value, 2, MidpointRounding.AwayFromZero));

            // Recalculate sell price from stored markup (if available) using normalized cost base
            await TryRecalculateSellFromStoredMarkupAsync(entity, cancellationToken).ConfigureAwait(false);

            // The timestamp is set even when the price recalculation exits early.
            TrySet(entity, "UpdatedUtc", DateTime.UtcNow);
        }

        /// <summary>
        /// Auto-calculates product selling price when a markup percentage is stored.
        ///
        /// Repository pricing is delegated to the central pricing calculator so persistence
        /// never guesses VAT rules independently from the UI. VAT-registered companies apply
        /// VAT only when both company and product checkbox are ON. VAT conversion always uses
        /// the central standard company VAT rate.
        /// </summary>
        private async Task TryRecalculateSellFromStoredMarkupAsync(
            ProductEntity entity,
            CancellationToken cancellationToken)
        {
            // A manually overridden sell price is left alone.
            if (entity.SellPriceOverridden)
                return;

            // Without a stored markup there is no base to derive a price from.
            if (entity.MarkupPercent is null)
                return;

            // Takes the earliest-created settings row; with no row, VAT registration counts as off
            // and the rate as zero.
            var settings = await _db.CompanySettings
                .AsNoTracking()
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            var isVatRegistered = settings?.IsVatRegistered ?? false;

            var standardVatRate = settings is null
                ? 0m
                : settings.StandardVatRate;

            // Not registered gives 0; registered with a positive rate uses that rate; registered
            // with zero or a negative rate uses 15. Example: registered with StandardVatRate 15
            // gives vatRate 0.15 below.
            var sellVatPercent = isVatRegistered
                ? standardVatRate > 0m
                    ? standardVatRate
                    : 15m
                : 0m;

            var vatRate = sellVatPercent / 100m;
            // Product VAT applies only when both the product flag and company registration are on;
            // a VAT-flagged product of an unregistered company is priced without VAT.
            var hasProductVat = entity.VatApplicable && isVatRegistered;

            // Markup drives the calculation, using the entity's current costs as the base,
            // including any cost the goods receipt just wrote.
            var pricing = ProductPricingCalculator.Calculate(new ProductPricingRequest(
                true,
                hasProductVat,
                vatRate,
                entity.CostExVat,
                entity.CostInclVat,
                ProductPricingDriver.Markup,
                entity.MarkupPercent,
                null,
                null));

            // On failure the entity keeps its previous sell prices and markup.
            if (!pricing.Success)
                return;

            entity.SellExVat = pricing.SellExVat;
            entity.SellInclVat = pricing.SellInclVat;
            // Markup is written back as the calculator returns it.
            entity.MarkupPercent = pricing.MarkupPercent;
            // Legacy Price is derived from the new sell values and current costs, as in create and
            // update.
            entity.Price = ProductPriceResolver.SyncLegacyPrice(
                pricing.SellInclVat,
                pricing.SellExVat,
                entity.CostInclVat,
                entity.CostExVat);
        }

        /// <summary>
        /// Reads a category name by Id with raw SQL on the context's own connection; an empty Id,
        /// no row or a database NULL all give null.
        /// </summary>
        private async Task<string?> ResolveCategoryNameAsync(
            Guid categoryId,
            CancellationToken cancellationToken)
        {
            if (categoryId == Guid.Empty)
                return null;

            var conn = _db.Database.GetDbConnection();
            // The connection is opened only if it was closed, and the finally block closes it only
            // in that case, so a connection that was already open stays open.
            var shouldClose = conn.State != System.Data.ConnectionState.Open;
            if (shouldClose)
                await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            try
            {
                await using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
SELECT Name
FROM ProductCategories
WHERE Id = @id
LIMIT 1;
";
                var p = cmd.CreateParameter();
                p.ParameterName = "@id";
                // The Id is sent as upper-case hyphenated text, so a row matches only if its Id
                // column equals that text form.
                p.Value = categoryId.ToString().ToUpperInvariant();
                cmd.Parameters.Add(p);

                var obj = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // Both a missing row and DBNull become null.
                return obj is null || obj is DBNull ? null : obj.ToString();
            }
            finally
            {
                if (shouldClose)
                    await conn.CloseAsync().ConfigureAwait(false);
            }
        }

        // -------------------------
        // internal helpers
        // -------------------------

        private static ProductDto MapToDto(ProductEntity e)
        {
            // Defensive, convention-based mapping:
            // - ID always exists
            // - other fields may evolve (name/sku/code/price/etc.) while schema drift is still underway
            var id = e.Id;
            // SKU falls back to a Code property and then to an empty string, so the DTO never
            // holds a null SKU.
            var sku = GetString(e, "Sku") ?? GetString(e, "Code") ?? string.Empty;
            var name = GetString(e, "Name") ?? string.Empty;

            // Category: map explicit CategoryId first, then optionally resolve name/display from Category string
            var categoryId = GetGuid(e, "CategoryId", Guid.Empty);
            var barcode = GetString(e, "Barcode");
            var description = GetString(e, "Description");

            // Class is read from Class, then Match, then defaults to 1, and is normalized to 0 or
            // 1.
            var match = NormalizeClass(GetInt(e, "Class", GetInt(e, "Match", 1)));
            var vatApplicable = GetBool(e, "VatApplicable", false);

            // Pricing (prefer actual pricing model fields; fallback to legacy Price)
            var legacyPrice = GetNullableDecimal(e, "Price");
            var costExVat = GetNullableDecimal(e, "CostExVat");
            var costInclVat = GetNullableDecimal(e, "CostInclVat");
            var markup = GetNullableDecimal(e, "MarkupPercent");

            // A missing sell price falls back to the legacy Price, so ex-VAT and incl-VAT can both
            // show the same figure.
            var sellExVat = GetNullableDecimal(e, "SellExVat") ?? legacyPrice;
            var sellInclVat = GetNullableDecimal(e, "SellInclVat") ?? legacyPrice;
            var sellPriceOverridden = GetBool(e, "SellPriceOverridden", false);
            var trackSerialNumbers = GetBool(e, "TrackSerialNumbers", false);
            var trackSubSerialNumbers = GetBool(e, "TrackSubSerialNumbers", false);

            // Stock (prefer real stock fields; fallback to StockOnHand)
            var stock = GetNullableDecimal(e, "StockQuantity") ?? GetNullableDecimal(e, "StockOnHand");

            // Entities without an IsActive property map as active.
            var isActive = GetBool(e, "IsActive", true);
            // A CreatedUtc that is not a stored DateTime (absent, or a nullable holding null)
            // shows as the mapping time, so it can differ between calls.
            var createdUtc = GetDateTime(e, "CreatedUtc", DateTime.UtcNow);

            // ProductDto is positional; keep the exact constructor shape stable.
            return new ProductDto(
                id,
                sku,
                name,
                categoryId,
                barcode,
                description,
                isActive,

                // classification + vat
                match,
                vatApplicable,

                // pricing + stock
                costExVat,
                costInclVat,
                markup,
                sellExVat,
                sellInclVat,
                sellPriceOverridden,
                trackSerialNumbers,
                trackSubSerialNumbers,
                stock,

                createdUtc
            );
        }

        /// <summary>
        /// Returns true at the first property containing the term, ignoring case; whitespace-only
        /// values never match.
        /// </summary>
        private static bool MatchesTerm(ProductEntity entity, string term)
        {
            // Flexible search across common text-like properties that exist on this entity.
            if (Contains(entity, "Name", term)) return true;
            if (Contains(entity, "Sku", term)) return true;
            if (Contains(entity, "Code", term)) return true;
            if (Contains(entity, "Barcode", term)) return true;
            if (Contains(entity, "Category", term)) return true;
            if (Contains(entity, "Description", term)) return true;

            // Fallback: best-effort scan any string props
            foreach (var p in entity.GetType()
                         .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                         .Where(p => p.CanRead && p.PropertyType == typeof(string)))
            {
                // The scan covers every readable public string property, including those already
                // checked, so any string column can produce a hit.
                var v = p.GetValue(entity) as string;
                if (!string.IsNullOrWhiteSpace(v) && v.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Property lookup ignores name case; a missing, write-only or non-string property gives
        /// false.
        /// </summary>
        private static bool Contains(object obj, string propertyName, string term)
        {
            var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead) return false;

            var v = prop.GetValue(obj) as string;
            if (string.IsNullOrWhiteSpace(v)) return false;

            return v.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Copies public readable properties from <paramref name="source"/> to matching public writable properties on <paramref name="target"/>.
        /// This avoids hard-coding names while the schema is still shifting.
        /// </summary>
        private static void CopyByName(object source, object target, ISet<string>? excludedTargetPropertyNames = null)
        {
            var srcProps = source.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead);

            // Target names are matched ignoring case; two writable target properties differing
            // only in case would make ToDictionary throw.
            var dstProps = target.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite)
                .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

            foreach (var sp in srcProps)
            {
                if (!dstProps.TryGetValue(sp.Name, out var dp))
                    continue;

                // Exclusions are checked against the target's declared name; the set UpdateAsync
                // passes is itself case-insensitive.
                if (excludedTargetPropertyNames is not null && excludedTargetPropertyNames.Contains(dp.Name))
                    continue;

                var value = sp.GetValue(source);

                // null-safe: only write null for reference/nullable types
                if (value is null)
                {
                    // Null is written only to reference or Nullable<T> targets; a null aimed at a
                    // plain int or decimal leaves the target unchanged.
                    if (!dp.PropertyType.IsValueType || Nullable.GetUnderlyingType(dp.PropertyType) is not null)
                        dp.SetValue(target, null);
                    continue;
                }

                // Unwrapping Nullable lets an int value go straight into an int? property.
                var dpType = Nullable.GetUnderlyingType(dp.PropertyType) ?? dp.PropertyType;

                // direct assign
                var valueType = value.GetType();
                if (dpType.IsAssignableFrom(valueType))
                {
                    dp.SetValue(target, value);
                    continue;
                }

                // convertible fallback (decimal/int/string etc.) without being strict
                try
                {
                    // Example: an int 3 is not assignable to a decimal target, so
                    // Convert.ChangeType yields 3m; a value that cannot convert is skipped without
                    // error.
                    var converted = Convert.ChangeType(value, dpType);
                    dp.SetValue(target, converted);
                }
                catch
                {
                    // ignore: field may not align with schema
                }
            }
        }

        /// <summary>
        /// Same null, assignability and conversion rules as CopyByName for one named property;
        /// returns whether the value was written, which callers here ignore.
        /// </summary>
        private static bool TrySet(object target, string propertyName, object? value)
        {
            var prop = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanWrite) return false;

            try
            {
                if (value is null)
                {
                    if (!prop.PropertyType.IsValueType || Nullable.GetUnderlyingType(prop.PropertyType) is not null)
                    {
                        prop.SetValue(target, null);
                        return true;
                    }
                    // Null for a non-nullable value type writes nothing and returns false.
                    return false;
                }

                var dpType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                if (dpType.IsAssignableFrom(value.GetType()))
                {
                    prop.SetValue(target, value);
                    return true;
                }

                // A conversion failure or a throwing setter lands in the catch and returns false.
                var converted = Convert.ChangeType(value, dpType);
                prop.SetValue(target, converted);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only properties declared as string are read; any other type yields null rather than its
        /// ToString.
        /// </summary>
        private static string? GetString(object obj, string propertyName)
        {
            var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead || prop.PropertyType != typeof(string))
                return null;
            return prop.GetValue(obj) as string;
        }

        /// <summary>
        /// A non-bool value, including a null bool?, returns the default.
        /// </summary>
        private static bool GetBool(object obj, string propertyName, bool defaultValue)
        {
            var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead)
                return defaultValue;

            var v = prop.GetValue(obj);
            if (v is bool b)
                return b;

            return defaultValue;
        }

        /// <summary>
        /// int, short, long and byte are unboxed directly; other types go through Convert.ToInt32,
        /// so true becomes 1 while "abc" falls back to the default.
        /// </summary>
        private static int GetInt(object obj, string propertyName, int defaultValue)
        {
            var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead)
                return defaultValue;

            var v = prop.GetValue(obj);
            switch (v)
            {
                case int i: return i;
                case short s: return s;
                case long l: return (int)l;
                case byte by: return by;
            }

            try
            {
                // A null value, such as an empty int?, returns the default.
                return v is null ? defaultValue : Convert.ToInt32(v);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A nullable Guid holding a value boxes as Guid and is returned; null or any other type
        /// gives the default.
        /// </summary>
        private static Guid GetGuid(object obj, string propertyName, Guid defaultValue)
        {
            var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead)
                return defaultValue;

            var v = prop.GetValue(obj);
            return v is Guid g ? g : defaultValue;
        }

        private static DateTime GetDateTime(object obj, string propertyName, DateTime defaultValue)
        {
            var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead)
                return defaultValue;

            var v = prop.GetValue(obj);
            return v is DateTime dt ? dt : defaultValue;
        }

        /// <summary>
        /// Numeric types are converted directly; anything else goes through Convert.ToDecimal, and
        /// a failed conversion there yields null.
        /// </summary>
        private static decimal? GetNullableDecimal(object obj, string propertyName)
        {
            var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop is null || !prop.CanRead)
                return null;

            var v = prop.GetValue(obj);
            if (v is null)
                return null;

            switch (v)
            {
                case decimal d: return d;
                case double dbl: return (decimal)dbl;
                case float f: return (decimal)f;
                case int i: return i;
                case long l: return l;
            }

            try
            {
                return Convert.ToDecimal(v);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only strings come back unchanged, so "  " stays "  ";
        /// otherwise "  ab-1 " becomes "AB-1".
        /// </summary>
        private static string? NormalizeUpper(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return input;

            return input.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Keeps product class as a strict two-value flag.
        /// Allowed values only: 0 or 1.
        /// Any non-zero value maps to 1.
        /// </summary>
        private static int NormalizeClass(int value)
            => value != 0 ? 1 : 0;

        /// <summary>
        /// Stage 2 helper for Settings → Categories page.
        /// Resolves a category Id when the Category page only has a name.
        /// </summary>
        public async Task<Guid> EnsureCategoryAsync(string categoryName, CancellationToken cancellationToken = default)
        {
            // A blank name throws; otherwise the name is trimmed and upper-cased, looked up within
            // the active company, and either the existing Id is returned or a new active category
            // is staged.
            if (string.IsNullOrWhiteSpace(categoryName))
                throw new ArgumentException("categoryName is required.", nameof(categoryName));

            var normalized = categoryName.Trim().ToUpperInvariant();
            // The lookup queries the database, so a category staged by an earlier call but not yet
            // saved is not found; two calls for the same name before SaveChanges stage two rows.
            var existing = await _db.ProductCategories
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Name == normalized && x.CompanyId == CompanySession.ActiveCompanyId, cancellationToken)
                .ConfigureAwait(false);
            if (existing is not null)
                return existing.Id;

            // The new category takes the company active in CompanySession at the moment of the
            // call.
            var entity = new ProductCategoryEntity
            {
                Id = Guid.NewGuid(),
                Name = normalized,
                IsActive = true,
                CompanyId = CompanySession.ActiveCompanyId,
                CreatedUtc = DateTime.UtcNow
            };

            // Only staged; the returned Id is usable at once but the row exists only after the
            // caller saves.
            await _db.ProductCategories.AddAsync(entity, cancellationToken).ConfigureAwait(false);
            // caller owns SaveChanges
            return entity.Id;
        }
    }
}
