/*
 * Three payment methods numbered 1 to 3, so the default zero names none of them.
 */
namespace RetailERP.Application.Dtos.Accounting;

public enum PaymentMethod
{
    CASH = 1,
    CARD = 2,
    BANK = 3
}
