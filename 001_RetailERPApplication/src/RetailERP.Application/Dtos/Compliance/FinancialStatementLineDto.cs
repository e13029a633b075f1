/*
 * One account's amount within a statement section, identified by account code and name.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record FinancialStatementLineDto(
    string AccountCode,
    string AccountName,
    decimal Amount);
