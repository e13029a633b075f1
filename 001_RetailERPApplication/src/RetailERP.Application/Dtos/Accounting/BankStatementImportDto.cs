/*
 * Immutable records for bank statement CSV import: parsed lines with their source rows, a parse
 * result with errors and the applied preset, preview lines with duplicate flags and suggested
 * journal matches, and final import counts.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record BankStatementImportLineDto(
    DateTime StatementDate,
    string Description,
    decimal Amount,
    string Reference,
    int SourceRowNumber);

/// <summary>
/// HasErrors is stored separately from Errors, so nothing here ties it to whether that list is
/// empty.
/// </summary>
public sealed record BankStatementCsvParseResultDto(
    IReadOnlyList<BankStatementImportLineDto> Lines,
    IReadOnlyList<string> Errors,
    bool HasErrors,
    string AppliedPresetKey,
    string AppliedPresetName);

public sealed record BankStatementImportPreviewLineDto(
    DateTime StatementDate,
    string Description,
    decimal Amount,
    string Reference,
    bool IsDuplicate,
    string SuggestedJournalReference,
    int? SuggestedJournalDaysDifference);

/// <summary>
/// Carries only counts; the imported lines themselves are not part of the result.
/// </summary>
public sealed record BankStatementImportResultDto(
    int ImportedCount,
    int SkippedDuplicateCount,
    int AutoMatchedCount);
