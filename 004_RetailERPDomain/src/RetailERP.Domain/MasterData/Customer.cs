/*
 * Defines a customer that has a required name, stored trimmed.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class Customer : EntityBase
    {
        public Customer(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Customer name is required.");
            }

            Name = name.Trim();
        }

        public string Name { get; private set; }
    }
}
