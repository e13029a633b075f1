/*
 * Immutable record holding one VAT input schedule line: document date and number, optional party,
 * product and category, and three decimal amounts.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record VatInputScheduleLineDto(
    DateTime DocumentDate,
    string DocumentNumber,
    string? PartyName,
    string? ProductCode,
    string Description,
    string? SarsVatCategory,
    decimal AmountExcl,
    decimal VatAmount,
    decimal AmountIncl);
