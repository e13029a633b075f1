/*
 * Gives Entity Framework Core access to one company's books database, with sets for security,
 * ledger, banking, stock, sales, purchasing, fixed-asset and workshop data. A caller may pass
 * fully built options; when it does not, OnConfiguring opens the active company's connection
 * string. OnModelCreating first applies the fixed-asset and workshop configuration classes. It
 * then maps the line tables that have no set of their own and wires each document header to its
 * lines. The company query filters run last, after every entity type above is already in the
 * model, and they are given the context so they can read ActiveCompanyId.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.FixedAssets.Persistence;
using RetailERP.Infrastructure.FixedAssets.Persistence.Configurations;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Infrastructure.Persistence.Entities.Purchasing;
using RetailERP.Infrastructure.Persistence.Entities.Sales;
using RetailERP.Infrastructure.Persistence.Entities.Security;
using RetailERP.Infrastructure.Workshop.Persistence;
using RetailERP.Infrastructure.Workshop.Persistence.Configurations;

namespace RetailERP.Infrastructure.Persistence;

public sealed class RetailErpDbContext : DbContext
{
    public RetailErpDbContext(DbContextOptions<RetailErpDbContext> options)
        : base(options)
    {
    }

    /// <summary>Company the query filters read, per query.</summary>
    public Guid ActiveCompanyId => CompanySession.ActiveCompanyId;

    /// <summary>
    /// These are public DbSet properties, so EF Core adds each entity type to the model and names
    /// its table after the property. Each getter calls Set&lt;T&gt;() again and keeps no field.
    /// </summary>
    public DbSet<CompanyEntity> Companies => Set<CompanyEntity>();
    public DbSet<CompanySettingsEntity> CompanySettings => Set<CompanySettingsEntity>();
    public DbSet<AppUserEntity> AppUsers => Set<AppUserEntity>();
    public DbSet<AuditEntryEntity> AuditEntries => Set<AuditEntryEntity>();
    public DbSet<PermissionDefinitionEntity> PermissionDefinitions => Set<PermissionDefinitionEntity>();
    public DbSet<CompanySystemRuleEntity> CompanySystemRules => Set<CompanySystemRuleEntity>();
    public DbSet<UserPermissionGrantEntity> UserPermissionGrants => Set<UserPermissionGrantEntity>();

    public DbSet<AccountEntity> Accounts => Set<AccountEntity>();
    public DbSet<FinancialPeriod> FinancialPeriods => Set<FinancialPeriod>();
    public DbSet<OpenWorkingDayEntity> OpenWorkingDays => Set<OpenWorkingDayEntity>();
    public DbSet<JournalEntryEntity> JournalEntries => Set<JournalEntryEntity>();
    public DbSet<JournalEntryLineEntity> JournalEntryLines => Set<JournalEntryLineEntity>();
    public DbSet<BudgetHeader> BudgetHeaders => Set<BudgetHeader>();
    public DbSet<BudgetLine> BudgetLines => Set<BudgetLine>();
    public DbSet<TaxRateEntity> TaxRates => Set<TaxRateEntity>();
    public DbSet<PaymentMethodEntity> PaymentMethods => Set<PaymentMethodEntity>();
    public DbSet<BankAccountEntity> BankAccounts => Set<BankAccountEntity>();
    public DbSet<BankReconciliationEntity> BankReconciliations => Set<BankReconciliationEntity>();
    public DbSet<BankStatementLineEntity> BankStatementLines => Set<BankStatementLineEntity>();
    public DbSet<BankStatementLineMatchEntity> BankStatementLineMatches => Set<BankStatementLineMatchEntity>();
    public DbSet<OwnerDrawingsProfileEntity> OwnerDrawingsProfiles => Set<OwnerDrawingsProfileEntity>();
    public DbSet<FixedAssetEntity> FixedAssets => Set<FixedAssetEntity>();
    public DbSet<FixedAssetDepreciationLineEntity> FixedAssetDepreciationLines => Set<FixedAssetDepreciationLineEntity>();

    public DbSet<CustomerEntity> Customers => Set<CustomerEntity>();
    public DbSet<SupplierEntity> Suppliers => Set<SupplierEntity>();
    public DbSet<ProductCategoryEntity> ProductCategories => Set<ProductCategoryEntity>();
    public DbSet<ProductEntity> Products => Set<ProductEntity>();
    public DbSet<StockMovementEntity> StockMovements => Set<StockMovementEntity>();
    public DbSet<StockAdjustmentHeaderEntity> StockAdjustmentHeaders => Set<StockAdjustmentHeaderEntity>();
    public DbSet<SerialNumberEntity> SerialNumbers => Set<SerialNumberEntity>();
    public DbSet<SerialMovementEntity> SerialMovements => Set<SerialMovementEntity>();
    public DbSet<SerialComponentEntity> SerialComponents => Set<SerialComponentEntity>();

    public DbSet<SaleEntity> Sales => Set<SaleEntity>();
    public DbSet<QuotationEntity> Quotations => Set<QuotationEntity>();
    public DbSet<SalesOrderEntity> SalesOrders => Set<SalesOrderEntity>();
    public DbSet<SalesOrderLineEntity> SalesOrderLines => Set<SalesOrderLineEntity>();
    public DbSet<ProformaInvoiceEntity> ProformaInvoices => Set<ProformaInvoiceEntity>();
    public DbSet<InvoiceEntity> Invoices => Set<InvoiceEntity>();
    public DbSet<InvoiceLineEntity> InvoiceLines => Set<InvoiceLineEntity>();
    public DbSet<CustomerCreditNoteHeaderEntity> CustomerCreditNoteHeaders => Set<CustomerCreditNoteHeaderEntity>();
    public DbSet<CustomerReceiptAllocationEntity> CustomerReceiptAllocations => Set<CustomerReceiptAllocationEntity>();

    public DbSet<GrvHeaderEntity> GrvHeaders => Set<GrvHeaderEntity>();
    public DbSet<GrvLineEntity> GrvLines => Set<GrvLineEntity>();
    public DbSet<SupplierPaymentAllocationEntity> SupplierPaymentAllocations => Set<SupplierPaymentAllocationEntity>();

    public DbSet<WorkshopJobEntity> WorkshopJobs => Set<WorkshopJobEntity>();
    public DbSet<WorkshopQuoteEntity> WorkshopQuotes => Set<WorkshopQuoteEntity>();
    public DbSet<WorkshopTimeEntryEntity> WorkshopTimeEntries => Set<WorkshopTimeEntryEntity>();

    /// <summary>
    /// The options builder only needs configuring here when the caller's options have no provider.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // AddDbContext<RetailErpDbContext>() registers no provider: open the active company's books.
        if (!optionsBuilder.IsConfigured)
        {
            // The connection string comes from whichever company is active when the context is
            // first configured. A context built with explicit options, as the chart-of-accounts
            // lookup does, never reaches this line.
            optionsBuilder.UseBooks(CompanyDatabaseConnection.ResolveActiveConnectionString());
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first, so the explicit configuration below overrides anything it sets
        // up.
        base.OnModelCreating(modelBuilder);

        // The fixed-asset and workshop entities take their mapping from their own configuration
        // classes rather than from the inline calls below.
        modelBuilder.ApplyConfiguration(new FixedAssetConfiguration());
        modelBuilder.ApplyConfiguration(new FixedAssetDepreciationLineConfiguration());
        modelBuilder.ApplyConfiguration(new WorkshopJobConfiguration());
        modelBuilder.ApplyConfiguration(new WorkshopQuoteConfiguration());
        modelBuilder.ApplyConfiguration(new WorkshopTimeEntryConfiguration());

        // Tables reached only through navigations, Set<T>() or raw SQL.
        modelBuilder.Entity<PurchaseOrderEntity>().ToTable("PurchaseOrders");
        // These types have no DbSet property, so without ToTable EF Core would name each table
        // after the class.
        modelBuilder.Entity<PurchaseOrderLineEntity>().ToTable("PurchaseOrderLines");
        modelBuilder.Entity<ProformaInvoiceLineEntity>().ToTable("ProformaInvoiceLines");
        modelBuilder.Entity<CustomerCreditNoteLineEntity>().ToTable("CustomerCreditNoteLines");

        // Lines whose foreign key is named after the header, not the entity class.
        modelBuilder.Entity<SaleEntity>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.SaleId);
        // SaleLineEntity has no DbSet either, so its table name is set here in the same way.
        modelBuilder.Entity<SaleLineEntity>().ToTable("SaleLines");
        // WithOne() is called with no argument because the line classes have no navigation back to
        // their header; only the foreign key property links them.
        modelBuilder.Entity<QuotationEntity>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.QuotationId);
        modelBuilder.Entity<QuotationLineEntity>().ToTable("QuotationLines");
        modelBuilder.Entity<SalesOrderEntity>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.SalesOrderId);
        modelBuilder.Entity<InvoiceEntity>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.InvoiceId);
        modelBuilder.Entity<GrvHeaderEntity>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.GrvHeaderId);
        // Stock adjustment lines follow the same pattern, and their table name is set explicitly.
        modelBuilder.Entity<StockAdjustmentHeaderEntity>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.StockAdjustmentHeaderId);
        modelBuilder.Entity<StockAdjustmentLineEntity>().ToTable("StockAdjustmentLines");

        // This comes last so that every entity type configured above is already in the model. The
        // context instance is passed in, and EF Core re-reads a context member used in a filter on
        // each query, so one cached model can serve whichever company is active.
        CompanyQueryFilterApplicator.Apply(modelBuilder, this);
    }
}
