/*
 * Defines a price list that has a required name, stored trimmed.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class PriceList : EntityBase
    {
        public PriceList(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Price list name is required.");
            }

            Name = name.Trim();
        }

        public string Name { get; private set; }
    }
}
