/*
 * String constants naming the kinds of records that audit entries refer to. Every value matches
 * its member name except Grv and Srv, which store the upper-case text "GRV" and "SRV". Because the
 * values are const, dependent code embeds the text at compile time.
 */
namespace RetailERP.Application.Audit;

public static class AuditEntities
{
    public const string JournalEntry = "JournalEntry";
    public const string FinancialPeriod = "FinancialPeriod";
    /// <summary>
    /// The value is upper case, unlike the member name, so any text comparison must use "GRV".
    /// </summary>
    public const string Grv = "GRV";
    public const string Srv = "SRV";
    public const string Invoice = "Invoice";
    public const string SupplierPayment = "SupplierPayment";
    public const string CustomerReceipt = "CustomerReceipt";
    public const string YearEndClose = "YearEndClose";
    public const string StockMovement = "StockMovement";
    public const string StockAdjustment = "StockAdjustment";
    public const string BankReconciliation = "BankReconciliation";
    public const string BankTransfer = "BankTransfer";
    public const string Customer = "Customer";
    public const string Supplier = "Supplier";
    public const string Product = "Product";
    public const string Company = "Company";
    public const string UserSession = "UserSession";
    public const string PurchaseOrder = "PurchaseOrder";
    public const string OpeningBalance = "OpeningBalance";
    public const string Account = "Account";
    public const string DataImport = "DataImport";
    public const string SupplierExpense = "SupplierExpense";
    public const string DebitNote = "DebitNote";
    public const string Sale = "Sale";
    public const string FixedAsset = "FixedAsset";
    public const string FixedAssetDepreciation = "FixedAssetDepreciation";
}
