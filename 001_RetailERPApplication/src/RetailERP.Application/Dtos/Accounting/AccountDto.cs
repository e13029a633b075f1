/*
 * Immutable value record holding one account's fields, including an optional parent account id.
 */
namespace RetailERP.Application.Dtos.Accounting;

public sealed record AccountDto(
    Guid Id,
    string Code,
    string Name,
    Guid? ParentAccountId,
    bool AllowPosting,
    bool IsActive,
    DateTime CreatedUtc);
