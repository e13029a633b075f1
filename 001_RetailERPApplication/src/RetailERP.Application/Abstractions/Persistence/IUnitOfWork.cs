/*
 * Groups ten repository properties and one SaveChangesAsync returning an int behind a single
 * object, so callers reach every repository and the save through the same instance.
 */
namespace RetailERP.Application.Abstractions.Persistence;

public interface IUnitOfWork
{
    ICustomerRepository Customers { get; }
    ISupplierRepository Suppliers { get; }
    IProductRepository Products { get; }
    ISalesRepository Sales { get; }
    IAccountingRepository Accounting { get; }
    IInventoryRepository Inventory { get; }
    ISerialNumberRepository SerialNumbers { get; }
    IWorkshopRepository Workshop { get; }
    IFixedAssetRepository FixedAssets { get; }
    IPurchasingRepository Purchasing { get; }

    Task<int> SaveChangesAsync(CancellationToken ct = default);
}
