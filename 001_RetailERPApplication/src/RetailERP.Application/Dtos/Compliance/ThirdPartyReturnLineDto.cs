/*
 * Value record for one row with counterparty tax number and amount; Notes may be null.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record ThirdPartyReturnLineDto(
    DateTime DocumentDate,
    string Reference,
    string Counterparty,
    string CounterpartyTaxNumber,
    decimal Amount,
    string? Notes);
