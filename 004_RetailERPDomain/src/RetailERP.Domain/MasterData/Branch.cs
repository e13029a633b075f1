/*
 * Defines a branch that belongs to a company. Both the company id and the name are required.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class Branch : EntityBase
    {
        public Branch(Guid companyId, string name)
        {
            // Guid.Empty is the value of an id that was never set, so it is treated as missing.
            if (companyId == Guid.Empty)
            {
                throw new BusinessException("CompanyId is required.");
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Branch name is required.");
            }

            CompanyId = companyId;
            Name = name.Trim();
        }

        public Guid CompanyId { get; private set; }

        public string Name { get; private set; }
    }
}
