/*
 * Defines a company that has a required name, stored trimmed.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class Company : EntityBase
    {
        public Company(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Company name is required.");
            }

            Name = name.Trim();
        }

        public string Name { get; private set; }
    }
}
