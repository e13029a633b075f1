/*
 * Groups the repositories used by application code behind one object whose SaveChangesAsync
 * commits through a single RetailErpDbContext. The one-argument constructor builds each concrete
 * repository on that context, so changes made through any of them are tracked together and written
 * by one save. The second constructor accepts ready-made repositories instead and checks each for
 * null. Repositories passed to that constructor share the context only if the caller built them on
 * the same instance.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Infrastructure.FixedAssets.Persistence;
using RetailERP.Infrastructure.Workshop.Persistence;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>Wires repositories to the same <see cref="RetailErpDbContext"/> instance for transactional work.</summary>
public sealed class UnitOfWork : IUnitOfWork
{
    private readonly RetailErpDbContext _db;

    public UnitOfWork(RetailErpDbContext db)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        Customers = new CustomerRepository(_db);
        Suppliers = new SupplierRepository(_db);
        Products = new ProductRepository(_db);
        Sales = new SalesRepository(_db);
        Accounting = new AccountingRepository(_db);
        Inventory = new InventoryRepository(_db);
        SerialNumbers = new SerialNumberRepository(_db);
        Purchasing = new PurchasingRepository(_db);
        Workshop = new WorkshopRepository(_db);
        FixedAssets = new FixedAssetRepository(_db);
    }

    /// <summary>
    /// Arguments are positional in this order, with workshop and fixed assets before purchasing,
    /// which differs from the property order. Any null argument throws ArgumentNullException naming
    /// that parameter.
    /// </summary>
    public UnitOfWork(
        RetailErpDbContext db,
        ICustomerRepository customers,
        ISupplierRepository suppliers,
        IProductRepository products,
        ISalesRepository sales,
        IAccountingRepository accounting,
        IInventoryRepository inventory,
        ISerialNumberRepository serialNumbers,
        IWorkshopRepository workshop,
        IFixedAssetRepository fixedAssets,
        IPurchasingRepository purchasing)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        Customers = customers ?? throw new ArgumentNullException(nameof(customers));
        Suppliers = suppliers ?? throw new ArgumentNullException(nameof(suppliers));
        Products = products ?? throw new ArgumentNullException(nameof(products));
        Sales = sales ?? throw new ArgumentNullException(nameof(sales));
        Accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        Inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        SerialNumbers = serialNumbers ?? throw new ArgumentNullException(nameof(serialNumbers));
        Workshop = workshop ?? throw new ArgumentNullException(nameof(workshop));
        FixedAssets = fixedAssets ?? throw new ArgumentNullException(nameof(fixedAssets));
        Purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));
    }

    public ICustomerRepository Customers { get; }
    public ISupplierRepository Suppliers { get; }
    public IProductRepository Products { get; }
    public ISalesRepository Sales { get; }
    public IAccountingRepository Accounting { get; }
    public IInventoryRepository Inventory { get; }
    public ISerialNumberRepository SerialNumbers { get; }
    public IWorkshopRepository Workshop { get; }
    public IFixedAssetRepository FixedAssets { get; }

    public IPurchasingRepository Purchasing { get; }

    /// <summary>
    /// Returns the number of entries EF Core wrote. It saves everything tracked by the context,
    /// including changes made outside these repositories, such as by the seed classes when they
    /// share the instance.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);
}
