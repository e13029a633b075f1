/*
 * Inserts four standard payment methods (bank transfer, cash, card and cheque) with fixed ids when
 * the payment method table is empty, then saves. Any existing row skips the whole seed, so methods
 * deleted or renamed later are not restored, and a partly seeded table is not completed.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Infrastructure.Persistence.Seed;

/// <summary>
/// Seeds payment methods for new installations.
/// </summary>
public static class PaymentMethodSeed
{
    public static async Task SeedAsync(
        RetailErpDbContext dbContext,
        CancellationToken cancellationToken = default)
    {
        if (dbContext is null)
        {
            throw new ArgumentNullException(nameof(dbContext));
        }

        var hasData = await dbContext.PaymentMethods
            .AnyAsync(cancellationToken)
            .ConfigureAwait(false);

        if (hasData)
        {
            return;
        }

        var now = DateTime.UtcNow;

        // The ids are constant, so every installation gets the same keys for these methods. Bank
        // transfer is the only default, and cheque is flagged as a bank method rather than cash or
        // card.
        var methods = new[]
        {
            new PaymentMethodEntity
            {
                Id = new Guid("10000001-0000-0000-0000-000000000001"),
                Code = "BANK",
                Description = "Bank Transfer (EFT)",
                IsBank = true,
                IsCash = false,
                IsCard = false,
                IsActive = true,
                IsDefault = true,
                CreatedUtc = now
            },
            new PaymentMethodEntity
            {
                Id = new Guid("10000001-0000-0000-0000-000000000002"),
                Code = "CASH",
                Description = "Cash",
                IsBank = false,
                IsCash = true,
                IsCard = false,
                IsActive = true,
                IsDefault = false,
                CreatedUtc = now
            },
            new PaymentMethodEntity
            {
                Id = new Guid("10000001-0000-0000-0000-000000000003"),
                Code = "CARD",
                Description = "Credit / Debit Card",
                IsBank = false,
                IsCash = false,
                IsCard = true,
                IsActive = true,
                IsDefault = false,
                CreatedUtc = now
            },
            new PaymentMethodEntity
            {
                Id = new Guid("10000001-0000-0000-0000-000000000004"),
                Code = "CHEQUE",
                Description = "Cheque",
                IsBank = true,
                IsCash = false,
                IsCard = false,
                IsActive = true,
                IsDefault = false,
                CreatedUtc = now
            }
        };

        // AddRangeAsync only starts tracking the four entities; the following SaveChanges writes
        // them to the database.
        await dbContext.PaymentMethods.AddRangeAsync(
            methods,
            cancellationToken).ConfigureAwait(false);

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
