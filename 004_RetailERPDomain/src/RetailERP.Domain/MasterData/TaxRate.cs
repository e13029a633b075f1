/*
 * Names a tax rate and holds its Percentage. Percentage's own constructor has already limited the
 * rate to the range 0 to 100.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class TaxRate : EntityBase
    {
        /// <summary>
        /// Only the name is validated here; the rate is stored as passed.
        /// </summary>
        public TaxRate(string name, Percentage rate)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BusinessException("Tax rate name is required.");
            }

            Name = name.Trim();
            Rate = rate;
        }

        public string Name { get; private set; }

        public Percentage Rate { get; private set; }
    }
}
