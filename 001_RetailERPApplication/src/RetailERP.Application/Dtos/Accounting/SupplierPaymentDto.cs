/*
 * Carries a supplier payment's header (supplier, date, method, optional bank account, reference,
 * notes and total) plus its allocation lines.
 */
using RetailERP.Domain.Enums;

namespace RetailERP.Application.Dtos.Accounting;

public sealed record SupplierPaymentDto(
    Guid SupplierId,
    string SupplierCode,
    DateTime PaymentDate,
    PaymentMethod PaymentMethod,
    Guid? BankAccountId,
    string? Reference,
    string? Notes,
    decimal TotalAmount,
    IReadOnlyList<SupplierPaymentAllocationDto> Allocations);
