/*
 * Immutable record holding one calendar month's payroll deduction totals, employee count and
 * company identifiers, compared by value.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record Emp201WorkingsDto(
    int CalendarYear,
    int CalendarMonth,
    string CompanyName,
    string PayeReference,
    int EmployeeCount,
    decimal TotalRemuneration,
    decimal TotalPaye,
    decimal TotalUifEmployee,
    decimal TotalUifEmployer,
    decimal TotalSdl,
    decimal TotalPayableToSars
);
