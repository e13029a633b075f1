/*
 * Immutable records describing a posted journal entry and its lines; the entry's debit and credit
 * totals are stored as given rather than computed from Lines.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record JournalEntryDto(
    Guid Id,
    string JournalNumber,
    DateTime PostedUtc,
    string? Reference,
    IReadOnlyList<JournalEntryLineDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit);

/// <summary>
/// Target, amount and tax fields are optional, defaulting to null or zero, so callers can supply
/// only account, debit, credit and memo.
/// </summary>
public sealed record JournalEntryLineDto(
    Guid AccountId,
    decimal Debit,
    decimal Credit,
    string? Memo,
    int? TargetKind = null,
    string? TargetCode = null,
    string? TargetName = null,
    decimal LineTotal = 0m,
    decimal TaxAmount = 0m);
