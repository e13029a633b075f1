/*
 * Carries a company's year-end compliance checklist for one financial year: an overall pass flag
 * plus the individual check results.
 */
using System.Collections.Generic;

namespace RetailERP.Application.Dtos.Compliance;

public sealed record YearEndComplianceChecklistDto(
    int FinancialYear,
    string CompanyName,
    bool AllPassed,
    IReadOnlyList<YearEndComplianceChecklistItemDto> Items);
