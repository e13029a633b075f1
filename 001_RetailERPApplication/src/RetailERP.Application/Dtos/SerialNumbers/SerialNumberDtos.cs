/*
 * Records for three things: a serial-numbered unit with its product, status and optional
 * goods-received, invoice and customer links; one status movement of such a unit; and a component
 * serial captured with it.
 */
namespace RetailERP.Application.Dtos.SerialNumbers;

public sealed record SerialNumberDto(
    Guid Id,
    Guid ProductId,
    string Sku,
    string ProductName,
    string SerialNumber,
    string Status,
    Guid? GrvHeaderId,
    Guid? InvoiceId,
    Guid? CustomerId,
    string? CustomerCode,
    string? CustomerName,
    DateTime CreatedUtc,
    DateTime? UpdatedUtc);

public sealed record SerialMovementDto(
    Guid Id,
    Guid SerialNumberId,
    string SerialNumber,
    string MovementType,
    string? PreviousStatus,
    string NewStatus,
    string? ReferenceNumber,
    string? PerformedBy,
    DateTime MovementUtc);

public sealed record SerialComponentCapture(string ComponentType, string ComponentSerialNumber);
