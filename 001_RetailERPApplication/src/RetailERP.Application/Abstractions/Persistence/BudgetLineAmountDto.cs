/*
 * Carries one budget amount for an account in a numbered period.
 */
namespace RetailERP.Application.Abstractions.Persistence;

public sealed record BudgetLineAmountDto(
    Guid AccountId,
    int PeriodNumber,
    decimal Amount);
