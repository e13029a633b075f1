/*
 * Builds the back office's dependency-injection container. Build creates one service collection
 * and fills it in three private steps: data access, application use cases, then windows. It then
 * turns the collection into a provider that checks scopes. Repositories, the unit of work, audit
 * services, the current-user accessor and the EF Core context are scoped, so each scope gets its
 * own set sharing one context instance. Use cases and windows are transient and pick up whatever
 * scoped services exist in the scope they are resolved from. The order of the steps does not
 * matter, because nothing is constructed until something is resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Abstractions.Services;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Customers;
using RetailERP.Application.UseCases.FixedAssets;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Application.UseCases.Compliance;
using RetailERP.Application.UseCases.Inventory;
using RetailERP.Application.UseCases.Products;
using RetailERP.Application.UseCases.Purchasing;
using RetailERP.Application.UseCases.SerialNumbers;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Application.UseCases.Suppliers;
using RetailERP.Infrastructure.Accounting;
using RetailERP.Infrastructure.Audit;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.FixedAssets.Persistence;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Queries;
using RetailERP.Infrastructure.Workshop.Persistence;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.Accounting;
using RetailERP.Presentation.BackOffice.Views.FixedAssets;
using RetailERP.Presentation.BackOffice.Views.Purchasing;
using RetailERP.Presentation.BackOffice.Views.Reporting;
using RetailERP.Presentation.BackOffice.Views.Compliance;
using RetailERP.Presentation.BackOffice.Views.Inventory;
using RetailERP.Presentation.BackOffice.Views.Sales;
using RetailERP.Presentation.BackOffice.Views.Setup;

namespace RetailERP.Presentation.BackOffice.Composition;

/// <summary>
/// Holds no state, so each Build call yields an independent container with its own singletons.
/// </summary>
public static class BackOfficeCompositionRoot
{
    /// <summary>
    /// Scope validation is on, so resolving a window or use case that reaches a scoped service
    /// straight from the returned root provider throws. Callers must create a scope and resolve
    /// from it.
    /// </summary>
    public static IServiceProvider Build()
    {
        var services = new ServiceCollection();

        // These steps only add service descriptors. If a type were registered again in a later
        // step, single-service resolution would return the last registration.
        RegisterPersistence(services);
        RegisterUseCases(services);
        RegisterWindows(services);

        // With validateScopes, the provider also throws at resolve time when a singleton depends
        // on a scoped service, which is how PermissionEvaluator would fail if it took a
        // repository.
        return services.BuildServiceProvider(validateScopes: true);
    }

    /// <summary>
    /// Registers data access, all scoped. Within one scope every consumer of a given interface
    /// receives the same instance, and separate scopes never share one.
    /// </summary>
    private static void RegisterPersistence(IServiceCollection services)
    {
        // AddDbContext registers the context as scoped by default. No options are passed here, so
        // the context itself has to supply its database provider and connection setup when it is
        // configured.
        services.AddDbContext<RetailErpDbContext>();
        // Each line maps an application-layer interface to its infrastructure class. Consumers ask
        // for the interface, so changing the implementation only touches this mapping.
        services.AddScoped<ICustomerRepository, CustomerRepository>();
        services.AddScoped<ISupplierRepository, SupplierRepository>();
        services.AddScoped<IProductRepository, ProductRepository>();
        services.AddScoped<ICompanySettingsRepository, CompanySettingsRepository>();
        services.AddScoped<IAppUserRepository, AppUserRepository>();
        services.AddScoped<ISalesRepository, SalesRepository>();
        services.AddScoped<IAccountingRepository, AccountingRepository>();
        services.AddScoped<IBudgetRepository, BudgetRepository>();
        services.AddScoped<IInventoryRepository, InventoryRepository>();
        services.AddScoped<IPurchasingRepository, PurchasingRepository>();
        services.AddScoped<ISerialNumberRepository, SerialNumberRepository>();
        services.AddScoped<IWorkshopRepository, WorkshopRepository>();
        services.AddScoped<IFixedAssetRepository, FixedAssetRepository>();
        // Scoped like the repositories, so a unit of work resolved in a scope shares that scope's
        // context instance with any repository in the same scope that takes the context.
        services.AddScoped<IUnitOfWork, UnitOfWork>();
        services.AddScoped<IAuditRepository, AuditRepository>();
        services.AddScoped<IAuditWriter, AuditWriter>();
        // Per-scope current-user lookup: every consumer resolved in the same scope gets the same
        // accessor instance.
        services.AddScoped<ICurrentUserAccessor, BackOfficeCurrentUserAccessor>();
        // The concrete query is registered on its own so it can be resolved directly and can also
        // serve as the target of the interface mapping below.
        services.AddScoped<GetStockMovementReportQuery>();
        services.AddScoped<GetStockValuationReportQuery>();
        // The factory forwards the interface to the concrete registration, so within one scope
        // both resolve to the same object. A plain scoped interface-to-class mapping would build a
        // second, separate instance.
        services.AddScoped<GetStockValuationReport.IStockValuationReportQuery>(sp =>
            sp.GetRequiredService<GetStockValuationReportQuery>());
    }

    /// <summary>
    /// Nearly everything here is transient: every resolve constructs a new instance, which takes
    /// its dependencies from the scope it is resolved in.
    /// </summary>
    private static void RegisterUseCases(IServiceCollection services)
    {
        // A singleton lives as long as the provider and is shared across all scopes, so it must
        // not depend on any scoped service. With scope validation on, such a dependency throws
        // when the singleton is first resolved.
        services.AddSingleton<PermissionEvaluator>();

        services.AddTransient<ReceivePurchaseOrder>();
        services.AddTransient<ReceiveStockFromSupplier>();
        services.AddTransient<SearchPurchaseOrders>();
        services.AddTransient<CreatePurchaseOrder>();
        services.AddTransient<CreateGrv>();
        services.AddTransient<SearchSerialNumbers>();
        services.AddTransient<GetSerialMovements>();
        services.AddTransient<GetSalesRegister>();
        services.AddTransient<CreateCustomerUseCase>();
        services.AddTransient<UpdateCustomerUseCase>();
        services.AddTransient<CreateSupplierUseCase>();
        services.AddTransient<CreateProductUseCase>();
        services.AddTransient<UpdateProductUseCase>();
        services.AddTransient<DeleteProductUseCase>();
        services.AddTransient<DeleteCustomerUseCase>();
        services.AddTransient<PostSaleJournalEntry>();
        services.AddTransient<CreateSaleUseCase>();
        services.AddTransient<AcceptInvoice>();
        services.AddTransient<AcceptSalesOrder>();
        services.AddTransient<GetStockValuationReport>();
        services.AddTransient<AddStockMovement>();
        services.AddTransient<IssueStockToExpenseAccount>();
        services.AddTransient<RegisterFixedAsset>();
        services.AddTransient<UpdateFixedAsset>();
        services.AddTransient<RunFixedAssetDepreciation>();
        services.AddTransient<DisposeFixedAsset>();
        services.AddTransient<GetFixedAssetRegister>();
        services.AddTransient<GetFixedAssetCapitalAllowancesForYear>();
        services.AddTransient<GetSupplierAccountsPayableBalance>();
        services.AddTransient<GetSupplierAccountsPayableLedger>();
        services.AddTransient<GetTrialBalance>();
        services.AddTransient<GetIncomeStatement>();
        services.AddTransient<GetBudgetWorksheet>();
        services.AddTransient<SaveBudgetWorksheet>();
        services.AddTransient<GetBudgetVsActual>();
        services.AddTransient<GenerateYearEndClosingEntries>();
        services.AddTransient<GetYearEndAuditReport>();
        services.AddTransient<ExportYearEndAuditReport>();
        services.AddTransient<GetVatSummary>();
        services.AddTransient<GetCashBankBalances>();
        // These three windows and CashFlowWindow below are registered among the use cases but
        // behave like any other transient, with a fresh instance per resolve.
        services.AddTransient<YearEndControlWindow>();
        services.AddTransient<YearEndAuditReportWindow>();
        services.AddTransient<OwnerDrawingsWindow>();
        services.AddTransient<GetCashFlowStatement>();
        services.AddTransient<CashFlowWindow>();
        services.AddTransient<GetBalanceSheet>();
        services.AddTransient<GetGeneralLedger>();
        services.AddTransient<GetCustomerAccountsReceivableLedger>();
        services.AddTransient<GetCustomerAccountsReceivableAging>();
        services.AddTransient<GetSupplierAccountsPayableAging>();
        services.AddTransient<GetCurrentFinancialPeriod>();
        services.AddTransient<ResolveFinancialPeriodDateRange>();
        services.AddTransient<CloseFinancialPeriod>();
        services.AddTransient<EnsurePostingAllowedInCurrentFinancialPeriod>();
        services.AddTransient<RunSystemValidationCheck>();
        services.AddTransient<AddJournalEntry>();
        services.AddTransient<PostOpeningBalances>();
        services.AddTransient<PostTakeOnDocument>();
        services.AddTransient<ReverseTakeOnDocument>();
        services.AddTransient<PostOpeningBalancesHandler>();
        services.AddTransient<CreateAccountUseCase>();
        services.AddTransient<PostSupplierPaymentJournalEntry>();
        services.AddTransient<PostCustomerReceiptJournalEntry>();
        services.AddTransient<ReverseCustomerReceiptJournalEntry>();
        services.AddTransient<AmendCustomerReceiptJournalEntry>();
        services.AddTransient<ReclassifyMispostedPaymentJournals>();
        services.AddTransient<PostBankTransferJournalEntry>();
        services.AddTransient<AllocateCustomerReceiptToInvoices>();
        services.AddTransient<PostGrvJournalEntry>();
        services.AddTransient<PostSrvJournalEntry>();
        services.AddTransient<AuditRecorder>();
        services.AddTransient<GetAuditTrail>();
        services.AddTransient<GetVat201Completion>();
        services.AddTransient<GetVatOutputSchedule>();
        services.AddTransient<GetVatInputSchedule>();
        services.AddTransient<GetVatReconciliationCertificate>();
        services.AddTransient<ExportVat201Csv>();
        services.AddTransient<GetAnnualFinancialStatements>();
        services.AddTransient<GetTaxComputationWorksheet>();
        services.AddTransient<GetIrp6ProvisionalTaxEstimate>();
        services.AddTransient<GetYearEndComplianceChecklist>();
        services.AddTransient<GetAdditionalComplianceReports>();
        services.AddTransient<ExportEfilingCompliancePack>();
    }

    /// <summary>
    /// Windows are transient, so each request builds a new window with its own use-case instances.
    /// Two windows resolved from the same scope still share that scope's repositories and context.
    /// </summary>
    private static void RegisterWindows(IServiceCollection services)
    {
        services.AddTransient<PurchaseOrdersWindow>();
        services.AddTransient<ReceivePurchaseOrderDialog>();
        services.AddTransient<ReceiveSrvDialog>();
        services.AddTransient<PaySupplierDialog>();
        services.AddTransient<SupplierAccountListWindow>();
        services.AddTransient<PurchaseRegisterWindow>();
        services.AddTransient<SrvRegisterWindow>();
        services.AddTransient<SalesInvoiceView>();
        services.AddTransient<QuotationWindow>();
        services.AddTransient<SalesOrderWindow>();
        services.AddTransient<InvoiceWindow>();
        services.AddTransient<ProformaInvoiceWindow>();
        services.AddTransient<ReprintDocumentWindow>();
        services.AddTransient<SalesRegisterWindow>();
        services.AddTransient<TrialBalanceWindow>();
        services.AddTransient<IncomeStatementWindow>();
        services.AddTransient<BudgetWorksheetWindow>();
        services.AddTransient<BudgetVsActualWindow>();
        services.AddTransient<BalanceSheetWindow>();
        services.AddTransient<GeneralLedgerWindow>();
        services.AddTransient<SupplierStatementWindow>();
        services.AddTransient<CustomerStatementWindow>();
        services.AddTransient<VatSummaryWindow>();
        services.AddTransient<CashBankBalancesWindow>();
        services.AddTransient<MonthlyManagementPackWindow>();
        services.AddTransient<DebtorAgeAnalysisWindow>();
        services.AddTransient<SupplierAgeAnalysisWindow>();
        services.AddTransient<CancelCustomerCashPaymentWindow>();
        services.AddTransient<AmendCustomerPaymentWindow>();
        services.AddTransient<ReclassifyPaymentJournalsWindow>();
        services.AddTransient<BankTransferDialog>();
        services.AddTransient<AllocateCustomerPaymentsWindow>();
        services.AddTransient<StockMovementsView>();
        services.AddTransient<StockValuationWindow>();
        services.AddTransient<CompanySetupWindow>();
        services.AddTransient<DatabaseBackupRestoreWindow>();
        services.AddTransient<OpeningBalancesWindow>();
        services.AddTransient<StockAdjustmentsWindow>();
        services.AddTransient<ItemTransfersWindow>();
        services.AddTransient<StockTakeWindow>();
        services.AddTransient<StockReplenishmentWindow>();
        services.AddTransient<FixedAssetsWindow>();
        services.AddTransient<FixedAssetEditDialog>();
        services.AddTransient<DepreciationRunWindow>();
        services.AddTransient<DisposeFixedAssetDialog>();
        services.AddTransient<StockPriceListWindow>();
        services.AddTransient<PurchasePriceCorrectionWindow>();
        services.AddTransient<SalesSummaryWindow>();
        services.AddTransient<StockItemListWindow>();
        services.AddTransient<CancelGrvWindow>();
        services.AddTransient<DebitNoteWindow>();
        services.AddTransient<SupplierExpensesWindow>();
        services.AddTransient<DebtorAccountReconWindow>();
        services.AddTransient<CreditorAccountReconWindow>();
        services.AddTransient<UserActivityReportWindow>();
        services.AddTransient<AuditTrailWindow>();
        services.AddTransient<SarsComplianceWindow>();
    }

    /// <summary>
    /// Delegates to the resolver, passing null as its first argument and AppContext.BaseDirectory,
    /// the folder the running application's assemblies are probed from. The resolver's result is
    /// returned unchanged.
    /// </summary>
    private static string GetConnectionStringOrFallback()
    {
        return RetailErpConnectionStringResolver.Resolve(
            null,
            AppContext.BaseDirectory);
    }
}
