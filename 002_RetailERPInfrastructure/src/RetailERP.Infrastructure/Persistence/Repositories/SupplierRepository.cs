/*
 * Reads and writes supplier rows through an EF Core context and returns them as SupplierDto
 * values. Reads use no-tracking queries, while CreateAsync, UpdateAsync and DeleteAsync change
 * tracked entities and never call SaveChanges, so nothing reaches the database until the caller
 * saves the context. Clean trims incoming text and turns blank text into null, and MapToDto builds
 * every returned DTO. Text search first loads every supplier ordered by Id, then filters in memory
 * by reflecting over the entity's string properties, and only then pages the matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Accounting;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Suppliers;

namespace RetailERP.Infrastructure.Persistence
{
    public sealed class SupplierRepository : ISupplierRepository
    {
        /// <summary>
        /// Shared by all methods; the write methods depend on its change tracker holding their
        /// pending changes until the caller saves.
        /// </summary>
        private readonly RetailErpDbContext _db;

        public SupplierRepository(RetailErpDbContext db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        public async Task<IReadOnlyList<SupplierDto>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            var entities = await _db.Suppliers
                .AsNoTracking()
                .OrderBy(s => s.Id)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            return entities.Select(MapToDto).ToList();
        }

        public async Task<SupplierDto?> GetByIdAsync(Guid supplierId, CancellationToken cancellationToken = default)
        {
            var e = await _db.Suppliers
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == supplierId, cancellationToken)
                .ConfigureAwait(false);

            return e == null ? null : MapToDto(e);
        }

        public async Task<SupplierDto?> GetByCodeAsync(string supplierCode, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(supplierCode))
                return null;

            // Both sides are trimmed and lower-cased, so " ab1 " matches a stored "AB1 ".
            var code = supplierCode.Trim().ToLower();

            var e = await _db.Suppliers
                .AsNoTracking()
                .FirstOrDefaultAsync(s =>
                    s.SupplierCode != null &&
                    s.SupplierCode.Trim().ToLower() == code,
                    cancellationToken)
                .ConfigureAwait(false);

            return e == null ? null : MapToDto(e);
        }

        public Task<IReadOnlyList<SupplierDto>> SearchAsync(string searchText, CancellationToken cancellationToken = default)
        {
            // Defaults to the first 50 matches.
            return SearchAsync(searchText, 0, 50, cancellationToken);
        }

        public async Task<IReadOnlyList<SupplierDto>> SearchAsync(
            string searchText,
            int skip,
            int take,
            CancellationToken cancellationToken = default)
        {
            // Out-of-range paging is corrected, not rejected: skip -3 becomes 0 and take 0 becomes
            // 50.
            if (skip < 0) skip = 0;
            if (take <= 0) take = 50;

            // Ordering by Id gives Skip and Take a stable page order.
            IQueryable<SupplierEntity> query = _db.Suppliers
                .AsNoTracking()
                .OrderBy(s => s.Id);

            if (string.IsNullOrWhiteSpace(searchText))
            {
                var noFilter = await query.Skip(skip).Take(take).ToListAsync(cancellationToken).ConfigureAwait(false);
                return noFilter.Select(MapToDto).ToList();
            }

            // Only the term is trimmed; a blank term has already taken the unfiltered branch
            // above.
            var term = searchText.Trim();

            // Every supplier row is loaded here, because MatchesTerm runs in memory and the query
            // cannot translate it to SQL.
            var raw = await query
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Filtering happens before Skip and Take, so skip counts matching suppliers and not
            // table rows.
            var filtered = raw
                .Where(e => MatchesTerm(e, term))
                .Skip(skip)
                .Take(take)
                .ToList();

            return filtered.Select(MapToDto).ToList();
        }

        public async Task<SupplierDto> CreateAsync(
            CreateSupplierDto dto,
            CancellationToken cancellationToken = default)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // The Id is generated here, so the returned DTO already carries it before any save. A
            // blank SupplierCode or DisplayName throws, and every other blank field is stored as
            // null.
            var entity = new SupplierEntity
            {
                Id = Guid.NewGuid(),

                SupplierCode = Clean(dto.SupplierCode) ?? throw new InvalidOperationException("SupplierCode required"),
                DisplayName = Clean(dto.DisplayName) ?? throw new InvalidOperationException("DisplayName required"),

                AddressLine1 = Clean(dto.AddressLine1),
                AddressLine2 = Clean(dto.AddressLine2),
                AddressLine3 = Clean(dto.AddressLine3),
                AddressLine4 = Clean(dto.AddressLine4),
                CityCode = Clean(dto.CityCode),

                ContactName = Clean(dto.ContactName),
                Email = Clean(dto.Email),
                Phone = Clean(dto.Phone),

                VatNumber = Clean(dto.VatNumber),
                CompanyRegistrationNumber = Clean(dto.CompanyRegistrationNumber),

                PaymentTermsDays = SupplierPaymentTerms.NormalizeDays(dto.PaymentTermsDays),

                IsActive = true,
                CreatedUtc = DateTime.UtcNow
            };

            // This only adds the entity to the context; the row is inserted when the caller saves.
            await _db.Suppliers.AddAsync(entity, cancellationToken).ConfigureAwait(false);
            return MapToDto(entity);
        }

        public async Task<SupplierDto?> UpdateAsync(
            Guid supplierId,
            UpdateSupplierDto dto,
            CancellationToken cancellationToken = default)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // A tracking query is used so that the property changes below are picked up by the
            // change tracker.
            var entity = await _db.Suppliers
                .FirstOrDefaultAsync(s => s.Id == supplierId, cancellationToken)
                .ConfigureAwait(false);

            if (entity == null)
                return null;

            // A blank DisplayName keeps the current name, and SupplierCode cannot be changed here.
            entity.DisplayName = Clean(dto.DisplayName) ?? entity.DisplayName;

            // All of the following fields are overwritten, so a blank value in the DTO clears the
            // stored value to null.
            entity.AddressLine1 = Clean(dto.AddressLine1);
            entity.AddressLine2 = Clean(dto.AddressLine2);
            entity.AddressLine3 = Clean(dto.AddressLine3);
            entity.AddressLine4 = Clean(dto.AddressLine4);
            entity.CityCode = Clean(dto.CityCode);

            entity.ContactName = Clean(dto.ContactName);
            entity.Email = Clean(dto.Email);
            entity.Phone = Clean(dto.Phone);

            entity.VatNumber = Clean(dto.VatNumber);
            entity.CompanyRegistrationNumber = Clean(dto.CompanyRegistrationNumber);

            entity.PaymentTermsDays = SupplierPaymentTerms.NormalizeDays(dto.PaymentTermsDays);

            entity.IsActive = dto.IsActive;

            // The DTO reflects the changes held in memory, which are written when the caller
            // saves.
            return MapToDto(entity);
        }

        public async Task<bool> DeleteAsync(Guid supplierId, CancellationToken cancellationToken = default)
        {
            var entity = await _db.Suppliers
                .FirstOrDefaultAsync(s => s.Id == supplierId, cancellationToken)
                .ConfigureAwait(false);

            if (entity == null)
                return false;

            // This marks the entity as deleted; the row is removed when the caller saves.
            _db.Suppliers.Remove(entity);
            return true;
        }

        public async Task<IReadOnlyList<SupplierOutstandingInvoiceDto>> GetAllSupplierOutstandingInvoicesAsync(
            CancellationToken cancellationToken = default)
        {
            // Passes the shared context and the Validation mode to SupplierOutstandingCalculator
            // and returns its result unchanged.
            return await SupplierOutstandingCalculator.GetAllAsync(
                _db,
                SupplierOutstandingMode.Validation,
                cancellationToken).ConfigureAwait(false);
        }

        private static string? Clean(string? value)
        {
            // For example, "  ABC " becomes "ABC", while "", "   " and null all become null.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            return value.Trim();
        }

        private static SupplierDto MapToDto(SupplierEntity e)
        {
            return new SupplierDto(
                e.Id,
                e.SupplierCode,
                e.DisplayName,
                e.Email,
                e.Phone,
                e.PaymentTermsDays,
                e.IsActive,
                e.CreatedUtc);
        }

        /// <summary>
        /// Matching is an ordinal, case-insensitive substring test, so "acme" matches "ACME Ltd".
        /// </summary>
        private static bool MatchesTerm(SupplierEntity entity, string term)
        {
            if (Contains(entity, nameof(entity.DisplayName), term)) return true;
            if (Contains(entity, nameof(entity.SupplierCode), term)) return true;
            if (Contains(entity, nameof(entity.Email), term)) return true;
            if (Contains(entity, nameof(entity.Phone), term)) return true;

            // The loop checks every readable public string property, including the four checked
            // above, so any text field on the entity can produce a match.
            var props = entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var p in props)
            {
                if (!p.CanRead) continue;
                var propType = p.PropertyType;
                // Non-string properties are skipped, so numbers, dates and flags never match.
                if (propType != typeof(string)) continue;

                var v = p.GetValue(entity) as string;
                if (!string.IsNullOrWhiteSpace(v) &&
                    v.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private static bool Contains(object obj, string propertyName, string term)
        {
            // The property name is looked up without regard to case. A property that does not
            // exist yields false instead of throwing.
            var p = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (p == null || !p.CanRead)
                return false;

            // If the property is not a string, the as-cast gives null, so it is treated as blank.
            var v = p.GetValue(obj) as string;
            if (string.IsNullOrWhiteSpace(v))
                return false;

            return v.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
