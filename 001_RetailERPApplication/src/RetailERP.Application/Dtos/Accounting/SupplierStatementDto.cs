/*
 * Immutable records for a supplier statement: the supplier code, its accounts payable balance and
 * a read-only list of journal items.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record SupplierStatementDto(
    string SupplierCode,
    decimal AccountsPayableBalance,
    IReadOnlyList<SupplierStatementJournalItemDto> Journals);

/// <summary>
/// One journal entry on the statement, with its posting time, reference, and total debits and
/// credits.
/// </summary>
public sealed record SupplierStatementJournalItemDto(
    Guid JournalEntryId,
    string JournalNumber,
    DateTime PostedUtc,
    string Reference,
    decimal TotalDebit,
    decimal TotalCredit);
