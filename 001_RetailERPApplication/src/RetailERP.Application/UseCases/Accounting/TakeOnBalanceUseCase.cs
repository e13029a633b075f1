/*
 * Two party kinds, where zero, the default value, is Customer.
 */
namespace RetailERP.Application.UseCases.Accounting;

public enum TakeOnPartyKind
{
    Customer = 0,
    Supplier = 1,
}
