/*
 * Tracks individual serialised units through their life: receipt on a goods received voucher, sale
 * on an invoice, return on a credit note, and trips to and from the workshop. Each state-changing
 * method checks its inputs and the unit's current status, updates the tracked SerialNumberEntity
 * rows on the shared RetailErpDbContext, and appends a SerialMovementEntity that records the
 * previous and new status. Nothing here calls SaveChanges, so changes stay in the context until
 * the caller saves it. Serial numbers are trimmed and upper-cased by NormalizeSerial before every
 * lookup or insert, so " ab12 " and "AB12" are the same unit. The read methods use no-tracking
 * queries and project rows into DTOs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.SerialNumbers;
using RetailERP.Infrastructure.Persistence.Entities;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Status values are plain upper-case strings: IN_STOCK after receipt, return or workshop release;
/// SOLD after sale; IN_WORKSHOP while being repaired. Only rows with IsActive set are found by the
/// lookups and searches, except the serial-name lookup in GetMovementsForSerialAsync.
/// </summary>
public sealed class SerialNumberRepository : ISerialNumberRepository
{
    /// <summary>
    /// Shared unit of work: every Add or property change made by the methods below is only staged
    /// here until the caller saves the context.
    /// </summary>
    private readonly RetailErpDbContext _db;

    public SerialNumberRepository(RetailErpDbContext db) => _db = db ?? throw new ArgumentNullException(nameof(db));

    public async Task RegisterOnGrvAsync(
        Guid grvHeaderId,
        Guid grvLineId,
        Guid productId,
        IReadOnlyList<string> serialNumbers,
        string performedBy,
        IReadOnlyDictionary<string, IReadOnlyList<SerialComponentCapture>>? componentsBySerial = null,
        CancellationToken ct = default)
    {
        if (grvHeaderId == Guid.Empty) throw new ArgumentException("GRV header is required.", nameof(grvHeaderId));
        if (grvLineId == Guid.Empty) throw new ArgumentException("GRV line is required.", nameof(grvLineId));
        if (productId == Guid.Empty) throw new ArgumentException("Product is required.", nameof(productId));
        if (serialNumbers is null || serialNumbers.Count == 0)
            throw new ArgumentException("At least one serial number is required.", nameof(serialNumbers));

        // NormalizeSerials already throws on blank or repeated entries, so on reaching the next
        // line the list is the same length as the input and in the same order.
        var normalized = NormalizeSerials(serialNumbers);
        if (normalized.Count != serialNumbers.Count)
            throw new InvalidOperationException("Duplicate serial numbers in the same GRV line.");

        // Every serial is checked before any entity is added, so an existing serial throws while
        // the context still has no rows from this call. Each check is a separate database round
        // trip.
        foreach (var serial in normalized)
        {
            if (await SerialExistsAsync(serial, ct).ConfigureAwait(false))
                throw new InvalidOperationException($"Serial number '{serial}' already exists.");
        }

        // One timestamp is shared by all rows from this call, so the serials, movements and
        // components of one receipt carry identical times.
        var now = DateTime.UtcNow;
        foreach (var serial in normalized)
        {
            // Ids are generated here rather than by the database so the movement and component
            // rows can point at entity.Id before anything is saved.
            var entity = new SerialNumberEntity
            {
                Id = Guid.NewGuid(),
                ProductId = productId,
                SerialNumber = serial,
                Status = "IN_STOCK",
                GrvHeaderId = grvHeaderId,
                GrvLineId = grvLineId,
                IsActive = true,
                CreatedUtc = now
            };
            _db.SerialNumbers.Add(entity);
            // The receipt movement has no previous status and stores the GRV header id as its
            // reference number.
            _db.SerialMovements.Add(new SerialMovementEntity
            {
                Id = Guid.NewGuid(),
                SerialNumberId = entity.Id,
                MovementType = "GRV",
                PreviousStatus = null,
                NewStatus = "IN_STOCK",
                GrvHeaderId = grvHeaderId,
                ReferenceNumber = grvHeaderId.ToString(),
                PerformedBy = performedBy,
                MovementUtc = now,
                CreatedUtc = now
            });

            // The dictionary is looked up with the normalized serial, so its keys must already be
            // trimmed and upper-cased unless it was built with a case-insensitive comparer;
            // otherwise a key like "ab12" misses serial "AB12" and no components are recorded for
            // it.
            if (componentsBySerial is not null
                && componentsBySerial.TryGetValue(serial, out var components)
                && components.Count > 0)
            {
                foreach (var c in components)
                {
                    // Component type is trimmed and upper-cased like serials, so "  psu" is stored
                    // as "PSU". Entries whose type or component serial is blank after trimming are
                    // skipped.
                    var compType = (c.ComponentType ?? string.Empty).Trim().ToUpperInvariant();
                    var compSerial = NormalizeSerial(c.ComponentSerialNumber);
                    if (string.IsNullOrWhiteSpace(compType) || string.IsNullOrWhiteSpace(compSerial))
                        continue;

                    _db.SerialComponents.Add(new SerialComponentEntity
                    {
                        Id = Guid.NewGuid(),
                        SerialNumberId = entity.Id,
                        ComponentType = compType,
                        ComponentSerialNumber = compSerial,
                        CreatedUtc = now
                    });
                }
            }
        }
    }

    public async Task ReturnOnCreditNoteAsync(
        Guid creditNoteId,
        Guid? originalInvoiceId,
        Guid productId,
        IReadOnlyList<string> serialNumbers,
        string referenceNumber,
        string performedBy,
        CancellationToken ct = default)
    {
        if (creditNoteId == Guid.Empty) throw new ArgumentException("Credit note is required.", nameof(creditNoteId));
        if (productId == Guid.Empty) throw new ArgumentException("Product is required.", nameof(productId));
        if (serialNumbers is null || serialNumbers.Count == 0)
            throw new ArgumentException("At least one serial number is required.", nameof(serialNumbers));

        // Unlike receipt and sale, this path keeps no separate count check; NormalizeSerials
        // itself still throws on blank or duplicate serials.
        var normalized = NormalizeSerials(serialNumbers);
        var now = DateTime.UtcNow;

        foreach (var serial in normalized)
        {
            // The serial must match the product and, when an original invoice id other than
            // Guid.Empty is given, that invoice too; with no invoice id any active unit of the
            // product with that serial is accepted.
            var query = _db.SerialNumbers.Where(s => s.SerialNumber == serial && s.IsActive && s.ProductId == productId);
            if (originalInvoiceId.HasValue && originalInvoiceId.Value != Guid.Empty)
                query = query.Where(s => s.InvoiceId == originalInvoiceId.Value);

            var entity = await query.FirstOrDefaultAsync(ct).ConfigureAwait(false)
                         ?? throw new InvalidOperationException($"Sold serial '{serial}' was not found on the original invoice.");

            // The status test ignores case, so a stored "sold" also passes; any other status, such
            // as IN_STOCK, throws and stops the loop, leaving units already processed in this call
            // changed in the context.
            if (!string.Equals(entity.Status, "SOLD", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Serial '{serial}' is not sold (status: {entity.Status}).");

            // The sale link fields are cleared so the unit looks like fresh stock and can be
            // allocated again by AllocateOnSaleAsync.
            var previousStatus = entity.Status;
            entity.Status = "IN_STOCK";
            entity.InvoiceId = null;
            entity.InvoiceLineId = null;
            entity.CustomerId = null;
            entity.UpdatedUtc = now;

            // The movement keeps originalInvoiceId, which may be null, and falls back to the
            // credit note id as reference when no reference number is passed.
            _db.SerialMovements.Add(new SerialMovementEntity
            {
                Id = Guid.NewGuid(),
                SerialNumberId = entity.Id,
                MovementType = "RETURN",
                PreviousStatus = previousStatus,
                NewStatus = "IN_STOCK",
                InvoiceId = originalInvoiceId,
                ReferenceNumber = referenceNumber ?? creditNoteId.ToString(),
                PerformedBy = performedBy,
                MovementUtc = now,
                CreatedUtc = now
            });
        }
    }

    public async Task MoveToWorkshopAsync(Guid serialNumberId, string? referenceNumber, string performedBy, CancellationToken ct = default)
    {
        if (serialNumberId == Guid.Empty) throw new ArgumentException("Serial number is required.", nameof(serialNumberId));
        var entity = await _db.SerialNumbers.FirstOrDefaultAsync(s => s.Id == serialNumberId && s.IsActive, ct).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("Serial number was not found.");

        // Only IN_STOCK or RETURNED units may go to the workshop; a SOLD or already IN_WORKSHOP
        // unit throws and nothing is changed.
        if (!string.Equals(entity.Status, "IN_STOCK", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(entity.Status, "RETURNED", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Serial cannot move to workshop from status '{entity.Status}'.");
        }

        var previousStatus = entity.Status;
        var now = DateTime.UtcNow;
        entity.Status = "IN_WORKSHOP";
        entity.UpdatedUtc = now;

        // Both workshop directions use movement type WORKSHOP, so the direction is read from
        // NewStatus: IN_WORKSHOP going in, IN_STOCK coming back.
        _db.SerialMovements.Add(new SerialMovementEntity
        {
            Id = Guid.NewGuid(),
            SerialNumberId = entity.Id,
            MovementType = "WORKSHOP",
            PreviousStatus = previousStatus,
            NewStatus = "IN_WORKSHOP",
            ReferenceNumber = referenceNumber,
            PerformedBy = performedBy,
            MovementUtc = now,
            CreatedUtc = now
        });
    }

    public async Task ReturnFromWorkshopAsync(Guid serialNumberId, string? referenceNumber, string performedBy, CancellationToken ct = default)
    {
        if (serialNumberId == Guid.Empty) throw new ArgumentException("Serial number is required.", nameof(serialNumberId));
        var entity = await _db.SerialNumbers.FirstOrDefaultAsync(s => s.Id == serialNumberId && s.IsActive, ct).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("Serial number was not found.");

        // Release always puts the unit back to IN_STOCK, whatever its status was before it entered
        // the workshop.
        if (!string.Equals(entity.Status, "IN_WORKSHOP", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Serial is not in workshop.");

        var previousStatus = entity.Status;
        var now = DateTime.UtcNow;
        entity.Status = "IN_STOCK";
        entity.UpdatedUtc = now;

        _db.SerialMovements.Add(new SerialMovementEntity
        {
            Id = Guid.NewGuid(),
            SerialNumberId = entity.Id,
            MovementType = "WORKSHOP",
            PreviousStatus = previousStatus,
            NewStatus = "IN_STOCK",
            ReferenceNumber = referenceNumber,
            PerformedBy = performedBy,
            MovementUtc = now,
            CreatedUtc = now
        });
    }

    public async Task<IReadOnlyList<SerialNumberDto>> GetSoldForInvoiceProductAsync(
        Guid invoiceId,
        Guid productId,
        CancellationToken ct = default)
    {
        // An empty invoice or product id returns an empty list without touching the database.
        if (invoiceId == Guid.Empty || productId == Guid.Empty)
            return Array.Empty<SerialNumberDto>();

        // The inner join with Products drops serials whose product row is missing. Results are
        // sorted by serial number, giving a stable list for choosing which units to return.
        var rows = await (
                from s in _db.SerialNumbers.AsNoTracking()
                join p in _db.Products.AsNoTracking() on s.ProductId equals p.Id
                where s.IsActive
                      && s.InvoiceId == invoiceId
                      && s.ProductId == productId
                      && s.Status == "SOLD"
                orderby s.SerialNumber
                select new { s, p }
            ).ToListAsync(ct).ConfigureAwait(false);

        // Customer code and name are left null because this query does not join Customers.
        return rows.Select(x => new SerialNumberDto(
            x.s.Id,
            x.s.ProductId,
            x.p.Sku ?? string.Empty,
            x.p.Name ?? string.Empty,
            x.s.SerialNumber,
            x.s.Status,
            x.s.GrvHeaderId,
            x.s.InvoiceId,
            x.s.CustomerId,
            CustomerCode: null,
            CustomerName: null,
            x.s.CreatedUtc,
            x.s.UpdatedUtc)).ToList();
    }

    public async Task AllocateOnSaleAsync(
        Guid invoiceId,
        Guid invoiceLineId,
        Guid productId,
        Guid customerId,
        IReadOnlyList<string> serialNumbers,
        string referenceNumber,
        string performedBy,
        CancellationToken ct = default)
    {
        if (invoiceId == Guid.Empty) throw new ArgumentException("Invoice is required.", nameof(invoiceId));
        if (invoiceLineId == Guid.Empty) throw new ArgumentException("Invoice line is required.", nameof(invoiceLineId));
        if (productId == Guid.Empty) throw new ArgumentException("Product is required.", nameof(productId));
        if (customerId == Guid.Empty) throw new ArgumentException("Customer is required.", nameof(customerId));
        if (serialNumbers is null || serialNumbers.Count == 0)
            throw new ArgumentException("At least one serial number is required.", nameof(serialNumbers));

        // NormalizeSerials throws on repeats first, so duplicates such as "ab1" and "AB1" fail
        // with its message rather than the one below.
        var normalized = NormalizeSerials(serialNumbers);
        if (normalized.Count != serialNumbers.Count)
            throw new InvalidOperationException("Duplicate serial numbers on the same invoice line.");
        var now = DateTime.UtcNow;

        foreach (var serial in normalized)
        {
            // The serial is found by number alone, so a unit of another product gives the specific
            // "different product" error instead of "not found".
            var entity = await _db.SerialNumbers.FirstOrDefaultAsync(
                s => s.SerialNumber == serial && s.IsActive, ct).ConfigureAwait(false);
            if (entity is null)
                throw new InvalidOperationException($"Serial number '{serial}' was not found.");
            if (entity.ProductId != productId)
                throw new InvalidOperationException($"Serial '{serial}' belongs to a different product.");
            // Checks run per serial inside the loop, so if the third of five serials is already
            // SOLD, the first two have already been changed in the tracked context when the
            // exception is thrown.
            if (!string.Equals(entity.Status, "IN_STOCK", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Serial '{serial}' is not in stock (status: {entity.Status}).");

            // The sale links the unit to invoice, line and customer; ReturnOnCreditNoteAsync
            // clears these same three fields.
            var previousStatus = entity.Status;
            entity.Status = "SOLD";
            entity.InvoiceId = invoiceId;
            entity.InvoiceLineId = invoiceLineId;
            entity.CustomerId = customerId;
            entity.UpdatedUtc = now;

            _db.SerialMovements.Add(new SerialMovementEntity
            {
                Id = Guid.NewGuid(),
                SerialNumberId = entity.Id,
                MovementType = "SALE",
                PreviousStatus = previousStatus,
                NewStatus = "SOLD",
                InvoiceId = invoiceId,
                CustomerId = customerId,
                ReferenceNumber = referenceNumber,
                PerformedBy = performedBy,
                MovementUtc = now,
                CreatedUtc = now
            });
        }
    }

    public async Task<IReadOnlyList<SerialNumberDto>> SearchAsync(
        string? serialNumber,
        string? productSku,
        string? status,
        int skip,
        int take,
        CancellationToken ct = default)
    {
        // Customers are left-joined, so unsold units with no customer still appear, with c null;
        // the Products join is inner.
        var query =
            from s in _db.SerialNumbers.AsNoTracking()
            join p in _db.Products.AsNoTracking() on s.ProductId equals p.Id
            join c in _db.Customers.AsNoTracking() on s.CustomerId equals c.Id into cj
            from c in cj.DefaultIfEmpty()
            where s.IsActive
            select new { s, p, c };

        if (!string.IsNullOrWhiteSpace(serialNumber))
        {
            // The serial filter is a substring match on the normalized text, so "12" matches
            // "AB12" and "X123".
            var sn = NormalizeSerial(serialNumber);
            query = query.Where(x => x.s.SerialNumber.Contains(sn));
        }

        if (!string.IsNullOrWhiteSpace(productSku))
            query = query.Where(x => x.p.Sku.ToUpper().Contains(productSku.Trim().ToUpper()));

        if (!string.IsNullOrWhiteSpace(status))
            query = query.Where(x => x.s.Status == status.Trim().ToUpperInvariant());

        // Newest activity comes first, using UpdatedUtc when set and CreatedUtc otherwise. Skip
        // and take page the result: skip 20, take 10 returns rows 21 to 30.
        var rows = await query
            .OrderByDescending(x => x.s.UpdatedUtc ?? x.s.CreatedUtc)
            .Skip(skip)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The null-conditional reads give null customer fields for rows where the left join found
        // no customer.
        return rows.Select(x => new SerialNumberDto(
            x.s.Id,
            x.s.ProductId,
            x.p.Sku ?? string.Empty,
            x.p.Name ?? string.Empty,
            x.s.SerialNumber,
            x.s.Status,
            x.s.GrvHeaderId,
            x.s.InvoiceId,
            x.s.CustomerId,
            x.c?.CustomerCode,
            x.c?.DisplayName,
            x.s.CreatedUtc,
            x.s.UpdatedUtc)).ToList();
    }

    /// <summary>
    /// Lists the units that can be sold for one product, sorted by serial; an empty product id
    /// returns an empty list with no query.
    /// </summary>
    public async Task<IReadOnlyList<SerialNumberDto>> GetAvailableForProductAsync(Guid productId, CancellationToken ct = default)
    {
        if (productId == Guid.Empty)
            return Array.Empty<SerialNumberDto>();

        var rows = await (
                from s in _db.SerialNumbers.AsNoTracking()
                join p in _db.Products.AsNoTracking() on s.ProductId equals p.Id
                where s.IsActive && s.ProductId == productId && s.Status == "IN_STOCK"
                orderby s.SerialNumber
                select new { s, p }
            )
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows.Select(x => new SerialNumberDto(
            x.s.Id,
            x.s.ProductId,
            x.p.Sku ?? string.Empty,
            x.p.Name ?? string.Empty,
            x.s.SerialNumber,
            x.s.Status,
            x.s.GrvHeaderId,
            x.s.InvoiceId,
            x.s.CustomerId,
            CustomerCode: null,
            CustomerName: null,
            x.s.CreatedUtc,
            x.s.UpdatedUtc)).ToList();
    }

    public async Task<IReadOnlyList<SerialMovementDto>> GetMovementsForSerialAsync(Guid serialNumberId, CancellationToken ct = default)
    {
        if (serialNumberId == Guid.Empty)
            return Array.Empty<SerialMovementDto>();

        // This lookup has no IsActive filter, so movement history is still returned for inactive
        // serials; the serial text fetched here is copied into every returned movement.
        var serial = await _db.SerialNumbers.AsNoTracking()
            .Where(s => s.Id == serialNumberId)
            .Select(s => s.SerialNumber)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // An id that matches no serial gives an empty list instead of an error.
        if (serial is null)
            return Array.Empty<SerialMovementDto>();

        // Movements are returned newest first by MovementUtc.
        return await _db.SerialMovements.AsNoTracking()
            .Where(m => m.SerialNumberId == serialNumberId)
            .OrderByDescending(m => m.MovementUtc)
            .Select(m => new SerialMovementDto(
                m.Id,
                m.SerialNumberId,
                serial,
                m.MovementType,
                m.PreviousStatus,
                m.NewStatus,
                m.ReferenceNumber,
                m.PerformedBy,
                m.MovementUtc))
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    public Task<bool> SerialExistsAsync(string serialNumber, CancellationToken ct = default)
    {
        // Blank or null input is treated as not existing and answered without a query. Only active
        // rows count, so an inactive serial with the same number does not block a new receipt.
        var normalized = NormalizeSerial(serialNumber);
        if (string.IsNullOrWhiteSpace(normalized))
            return Task.FromResult(false);

        return _db.SerialNumbers.AsNoTracking().AnyAsync(
            s => s.SerialNumber == normalized && s.IsActive,
            ct);
    }

    /// <summary>
    /// Normalizes each entry while keeping the input order and throws on the first blank or
    /// repeated value. Example: [" ab1", "AB1 "] both become "AB1" and the second throws
    /// InvalidOperationException.
    /// </summary>
    private static List<string> NormalizeSerials(IReadOnlyList<string> serialNumbers)
    {
        var list = new List<string>(serialNumbers.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in serialNumbers)
        {
            var normalized = NormalizeSerial(raw);
            if (string.IsNullOrWhiteSpace(normalized))
                throw new ArgumentException("Serial numbers cannot be blank.");
            if (!seen.Add(normalized))
                throw new InvalidOperationException($"Duplicate serial '{normalized}' in list.");
            list.Add(normalized);
        }

        return list;
    }

    /// <summary>
    /// Null becomes an empty string, so callers see a blank result rather than an exception; "
    /// x9-a " becomes "X9-A".
    /// </summary>
    private static string NormalizeSerial(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
}
