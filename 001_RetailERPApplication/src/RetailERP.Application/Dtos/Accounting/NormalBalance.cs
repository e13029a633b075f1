/*
 * Debit or credit side, numbered from 1, so a zero value is undefined.
 */
namespace RetailERP.Application.Dtos.Accounting;

public enum NormalBalance
{
    Debit = 1,
    Credit = 2
}
