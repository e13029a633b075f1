/*
 * Immutable record of one employee's tax-year remuneration and deductions, where the ID and tax
 * numbers may be null.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record Irp5CertificateDto(
    int TaxYear,
    string EmployeeNumber,
    string EmployeeName,
    string? IdNumber,
    string? TaxNumber,
    decimal GrossRemuneration,
    decimal PayeDeducted,
    decimal UifContributions
);
