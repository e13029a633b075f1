/*
 * Defines a named permission with a code and a description. The code is normalised so that the
 * same code written in different case or with extra spaces produces the same stored value.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.Identity
{
    public sealed class Permission : EntityBase
    {
        public Permission(string code, string description)
        {
            // The code is validated before the description, so when both are blank the code error
            // is the one reported.
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new BusinessException("Permission code is required.");
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                throw new BusinessException("Permission description is required.");
            }

            // For example " inv.read " becomes "INV.READ". The description is only trimmed, so its
            // case is kept.
            Code = code.Trim().ToUpperInvariant();
            Description = description.Trim();
        }

        public string Code { get; private set; }

        public string Description { get; private set; }
    }
}
