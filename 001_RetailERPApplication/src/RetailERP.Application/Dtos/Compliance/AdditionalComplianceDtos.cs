/*
 * Groups several compliance report result sets into one record, each held as a read-only list of
 * line records.
 */
namespace RetailERP.Application.Dtos.Compliance;

/// <summary>
/// NetBalance is passed in with each line; nothing here derives it from Debit and Credit.
/// </summary>
public sealed record IntercompanyScheduleLineDto(
    DateTime TransactionDate,
    string Reference,
    string Counterparty,
    string Description,
    decimal Debit,
    decimal Credit,
    decimal NetBalance);

public sealed record AdditionalComplianceReportsDto(
    IReadOnlyList<DwtWithholdingLineDto> Dwt001,
    IReadOnlyList<ThirdPartyReturnLineDto> It3b,
    IReadOnlyList<ThirdPartyReturnLineDto> It3c,
    IReadOnlyList<It14SdVarianceLineDto> It14Sd,
    IReadOnlyList<DocumentRegisterLineDto> DocumentRegister,
    IReadOnlyList<IntercompanyScheduleLineDto> IntercompanySchedule);
