/*
 * Lists the kinds of stock movement. Unknown is 0, so an unset value is the default one, and
 * InventoryTransaction rejects it.
 */
namespace RetailERP.Domain.Inventory
{
    public enum InventoryTransactionType
    {
        Unknown = 0,
        PurchaseReceipt = 1,
        SalesIssue = 2,
        StockAdjustment = 3,
        StockTransfer = 4,
        SupplierReturn = 5,
        CustomerReturn = 6
    }
}
