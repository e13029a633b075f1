/*
 * Defines a product category that has a required name, stored trimmed.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class ProductCategory : EntityBase
    {
        public ProductCategory(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Category name is required.");
            }

            Name = name.Trim();
        }

        public string Name { get; private set; }
    }
}
