/*
 * Defines a role that has a required name, stored trimmed with its case unchanged.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.Identity
{
    public sealed class Role : EntityBase
    {
        public Role(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Role name is required.");
            }

            Name = name.Trim();
        }

        public string Name { get; private set; }
    }
}
