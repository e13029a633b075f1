namespace RetailERP.Application.UseCases.Accounting;

/// <param name="IsCredit">
/// When true, this document is a credit document.
/// </param>
public sealed record TakeOnDocumentRequest(
    TakeOnPartyKind PartyKind,
    Guid PartyId,
    string PartyCode,
    string PartyName,
    string DocumentNumber,
    DateTime DocumentDate,
    decimal Amount,
    DateTime PostingDate,
    bool IsCredit = false);
