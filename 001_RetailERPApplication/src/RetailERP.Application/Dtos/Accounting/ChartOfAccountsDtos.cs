namespace RetailERP.Application.Dtos.Accounting;

// Accounting — chart of accounts DTO
public sealed record AccountBalanceDto(
    Guid AccountId,
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit);
