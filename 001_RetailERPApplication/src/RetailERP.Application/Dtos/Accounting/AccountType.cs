/*
 * Five account classes numbered from 1, so the default value 0 matches none of them.
 */
namespace RetailERP.Application.Dtos.Accounting;

public enum AccountType
{
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Income = 4,
    Expense = 5
}
