/*
 * Carries one finished journal line, as built by JournalLineRow.ToValueOrNull: its account,
 * amounts, description and target details.
 */
namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public sealed record JournalLineValue(
    Guid AccountId,
    decimal Debit,
    decimal Credit,
    string? Description,
    JournalTargetKind TargetKind,
    string TargetCode,
    string TargetName);
