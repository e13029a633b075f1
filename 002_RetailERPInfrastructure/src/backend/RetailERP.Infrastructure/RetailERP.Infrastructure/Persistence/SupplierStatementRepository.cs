using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Common;
using RetailERP.Infrastructure.Persistence.Entities.Accounting;
using RetailERP.Infrastructure.Persistence.Entities.Purchases;

namespace RetailERP.Infrastructure.Persistence;

internal enum SupplierOutstandingMode
{
    Payment,
    Validation
}
