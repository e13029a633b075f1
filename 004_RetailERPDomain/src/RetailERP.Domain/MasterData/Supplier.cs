/*
 * Defines a supplier that has a required name, stored trimmed.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class Supplier : EntityBase
    {
        public Supplier(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Supplier name is required.");
            }

            Name = name.Trim();
        }

        public string Name { get; private set; }
    }
}
