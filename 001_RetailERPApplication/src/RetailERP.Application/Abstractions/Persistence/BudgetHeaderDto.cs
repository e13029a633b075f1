/*
 * Budget header record: company, financial year, name, status and UTC creation and update times.
 */
namespace RetailERP.Application.Abstractions.Persistence;

public sealed record BudgetHeaderDto(
    Guid Id,
    Guid CompanyId,
    int FinancialYear,
    string Name,
    string Status,
    DateTime CreatedUtc,
    DateTime UpdatedUtc);
