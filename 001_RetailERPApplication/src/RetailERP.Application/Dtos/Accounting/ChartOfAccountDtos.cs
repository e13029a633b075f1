/*
 * Immutable record holding the code, name, classification, parent link and flags needed to create
 * an account.
 */
using RetailERP.Domain.Enums;

namespace RetailERP.Application.Dtos.Accounting;

public sealed record CreateAccountDto(
    string Code,
    string Name,
    AccountType AccountType,
    NormalBalance NormalBalance,
    bool IsControlAccount,
    Guid? ParentAccountId,
    bool AllowPosting,
    bool IsActive);
