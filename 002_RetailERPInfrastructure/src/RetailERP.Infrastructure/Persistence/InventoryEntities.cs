/*
 * Mutable persistence classes for suppliers, stock movements and stock adjustments, with no
 * behaviour of their own. An adjustment header holds its lines in Lines, and each line points back
 * to it through StockAdjustmentHeaderId; movements and adjustment lines reach a product through
 * ProductId.
 */
using RetailERP.Application.Accounting;

namespace RetailERP.Infrastructure.Persistence;

public sealed class SupplierEntity
{
    public Guid Id { get; set; }
    public string? SupplierCode { get; set; }
    public string? DisplayName { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? AddressLine3 { get; set; }
    public string? AddressLine4 { get; set; }
    public string? CityCode { get; set; }
    public string? ContactName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? VatNumber { get; set; }
    public string? CompanyRegistrationNumber { get; set; }
    public Guid? SarsVatCategoryId { get; set; }
    /// <summary>
    /// Starts at SupplierPaymentTerms.DefaultDays, and IsActive starts true, so a supplier built
    /// without setting these gets those values rather than zero and false.
    /// </summary>
    public int PaymentTermsDays { get; set; } = SupplierPaymentTerms.DefaultDays;
    public bool IsActive { get; set; } = true;
    public Guid CompanyId { get; set; }
    public DateTime CreatedUtc { get; set; }
}

public sealed class StockMovementEntity
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public DateTime MovementDate { get; set; }
    /// <summary>
    /// Defaults to an empty string rather than null, as do the adjustment header's number, reason
    /// and status.
    /// </summary>
    public string MovementType { get; set; } = string.Empty;
    public decimal QuantityChange { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalCost { get; set; }
    public decimal BalanceAfter { get; set; }
    public string? Reason { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedUtc { get; set; }
}

public sealed class StockAdjustmentHeaderEntity
{
    public Guid Id { get; set; }
    public string AdjustmentNumber { get; set; } = string.Empty;
    public DateTime AdjustmentDate { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public DateTime? PostedUtc { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new header without a null check.
    /// </summary>
    public List<StockAdjustmentLineEntity> Lines { get; set; } = [];
}

public sealed class StockAdjustmentLineEntity
{
    public Guid Id { get; set; }
    public Guid StockAdjustmentHeaderId { get; set; }
    public Guid ProductId { get; set; }
    public decimal SystemQuantity { get; set; }
    public decimal CountedQuantity { get; set; }
    /// <summary>
    /// VarianceQuantity and VarianceValue are stored values; nothing in this class recomputes them
    /// from the counted, system or cost figures.
    /// </summary>
    public decimal VarianceQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal VarianceValue { get; set; }
}
