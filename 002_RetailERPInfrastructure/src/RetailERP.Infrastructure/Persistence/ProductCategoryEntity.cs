/*
 * Product category row scoped to a company, active by default when created.
 */
namespace RetailERP.Infrastructure.Persistence;

public sealed class ProductCategoryEntity
{
    public Guid Id { get; set; }

    public Guid CompanyId { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public DateTime CreatedUtc { get; set; }

    public DateTime? UpdatedUtc { get; set; }
}
