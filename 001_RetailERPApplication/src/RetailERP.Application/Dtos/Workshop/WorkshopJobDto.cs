namespace RetailERP.Application.Dtos.Workshop;

/// <summary>Workshop job shape.</summary>
public sealed record WorkshopJobDto(
    Guid Id,
    string JobNumber,
    Guid CustomerId,
    string CustomerName,
    string AssetDescription,
    string Status,
    string Priority,
    DateTime CreatedUtc,
    DateTime? DueUtc,
    string? Notes);
