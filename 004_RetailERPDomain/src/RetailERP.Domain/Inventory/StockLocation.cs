/*
 * Defines a stock location that has a required name, stored trimmed.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.Inventory
{
    public sealed class StockLocation : EntityBase
    {
        public StockLocation(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Stock location name is required.");
            }

            Name = name.Trim();
        }

        public string Name { get; private set; }
    }
}
