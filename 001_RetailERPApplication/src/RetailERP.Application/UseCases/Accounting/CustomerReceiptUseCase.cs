/*
 * Defines which party a reconciliation targets. The default, zero, is None, so an unset value
 * selects neither supplier nor customer.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Abstractions.Services;
using RetailERP.Application.Audit;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Pricing;

namespace RetailERP.Application.UseCases.Accounting;

public enum ReconciliationTargetType
{
    None = 0,
    Supplier = 1,
    Customer = 2
}
