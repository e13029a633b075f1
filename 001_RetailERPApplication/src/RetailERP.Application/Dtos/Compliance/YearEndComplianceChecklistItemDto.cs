/*
 * One checklist entry: a code, what it checks, whether it passed, and supporting detail text.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record YearEndComplianceChecklistItemDto(
    string Code,
    string Description,
    bool Passed,
    string Detail);
