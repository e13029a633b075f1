/*
 * Immutable record holding one document row: date, identifiers, counterparty and three amounts
 * stored as supplied.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record DocumentRegisterLineDto(
    DateTime DocumentDate,
    string DocumentType,
    string DocumentNumber,
    string Counterparty,
    decimal AmountExcl,
    decimal VatAmount,
    decimal AmountIncl,
    string Source);
