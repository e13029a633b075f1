/*
 * Records one stock movement of a product at a stock location, with its type, quantity and
 * timestamp. The constructor checks every input before assigning anything, so a partly filled
 * object is never produced. The checks run in order: product, location, type, quantity, then
 * timestamp, and the first one that fails decides the message.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.Inventory
{
    public sealed class InventoryTransaction : EntityBase
    {
        public InventoryTransaction(
            Guid productId,
            Guid stockLocationId,
            InventoryTransactionType type,
            decimal quantity,
            DateTime utcTimestamp)
        {
            if (productId == Guid.Empty)
            {
                throw new BusinessException("ProductId is required.");
            }

            if (stockLocationId == Guid.Empty)
            {
                throw new BusinessException("StockLocationId is required.");
            }

            if (type == InventoryTransactionType.Unknown)
            {
                throw new BusinessException("Transaction type is required.");
            }

            // Only zero is rejected. Both positive and negative quantities are accepted, and
            // nothing here ties the sign to the transaction type.
            if (quantity == 0)
            {
                throw new BusinessException("Quantity cannot be zero.");
            }

            // default is DateTime.MinValue, so a timestamp that was never set is refused.
            if (utcTimestamp == default)
            {
                throw new BusinessException("Timestamp is required.");
            }

            ProductId = productId;
            StockLocationId = stockLocationId;
            Type = type;
            Quantity = quantity;
            UtcTimestamp = utcTimestamp;
        }

        public Guid ProductId { get; private set; }

        public Guid StockLocationId { get; private set; }

        public InventoryTransactionType Type { get; private set; }

        public decimal Quantity { get; private set; }

        public DateTime UtcTimestamp { get; private set; }
    }
}
