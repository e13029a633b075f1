/*
 * Lists four VAT categories: standard rated, zero rated, exempt and out of scope.
 */
using RetailERP.Application.Accounting;

namespace RetailERP.Infrastructure.Persistence.Entities;

public enum SarsVatCategory
{
    StandardRated,
    ZeroRated,
    Exempt,
    OutOfScope
}
