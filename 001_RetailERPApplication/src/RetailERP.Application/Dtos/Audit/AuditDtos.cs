/*
 * Carries one audit log record: when and what action occurred, which entity and optional period it
 * touched, and who acted.
 */
namespace RetailERP.Application.Dtos.Audit;

public sealed record AuditEntryDto(
    Guid Id,
    DateTime OccurredUtc,
    int? FinancialYear,
    int? PeriodNumber,
    string Action,
    string? EntityName,
    string? EntityId,
    string? Reference,
    string? Description,
    string? DetailsJson,
    Guid? ActorUserId,
    string? ActorLoginName);
