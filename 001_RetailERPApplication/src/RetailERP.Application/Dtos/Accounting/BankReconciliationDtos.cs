/*
 * Immutable positional records carrying bank-reconciliation journal candidates and suggested
 * statement-to-journal matches.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record BankReconciliationJournalCandidateDto(
    Guid JournalEntryId,
    DateTime EntryDate,
    string Reference,
    string Description,
    decimal Amount
    );

/// <summary>
/// Pairs one statement line id with one journal entry id.
/// </summary>
public sealed record BankReconciliationMatchSuggestionDto(
    Guid StatementLineId,
    Guid JournalEntryId,
    int DaysDifference,
    int ConfidenceScore,
    string JournalReference
    );
