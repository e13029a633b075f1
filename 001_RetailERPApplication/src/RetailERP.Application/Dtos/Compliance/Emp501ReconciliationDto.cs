/*
 * Immutable records carrying one tax year's payroll totals for a company, plus a read-only list of
 * per-month figures.
 */
using System.Collections.Generic;

namespace RetailERP.Application.Dtos.Compliance;

public sealed record Emp501ReconciliationDto(
    int TaxYear,
    string CompanyName,
    string PayeReference,
    int MonthsDeclared,
    decimal TotalRemunerationYear,
    decimal TotalPayeYear,
    decimal TotalUifYear,
    decimal TotalSdlYear,
    IReadOnlyList<Emp501MonthlyLineDto> MonthlyLines
);

public sealed record Emp501MonthlyLineDto(
    int Month,
    decimal Remuneration,
    decimal Paye,
    decimal Uif,
    decimal Sdl
);
