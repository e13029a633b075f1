/*
 * Declares two internal supplier outstanding modes, Payment and Validation.
 */
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Infrastructure.Persistence;

internal enum SupplierOutstandingMode
{
    Payment,
    Validation
}
