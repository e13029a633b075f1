/*
 * Immutable result of choosing a journal target and its posting account.
 */
namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public sealed record AccountPick(
    JournalTargetKind TargetKind,
    Guid PostingAccountId,
    string TargetCode,
    string TargetName,
    string Display,
    Guid? EntityId);
