/*
 * Describes a piece of equipment owned by a customer, such as a laptop or printer, with a type, a
 * description and an optional serial number. It is declared in the Workshop namespace alongside
 * WorkOrder. The enum's Unknown member is 0, so an asset type that was never chosen fails
 * validation.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.Workshop
{
    public sealed class CustomerAsset : EntityBase
    {
        public CustomerAsset(Guid customerId, AssetType type, string description, string? serialNumber = null)
        {
            if (customerId == Guid.Empty)
                throw new BusinessException("CustomerId is required.");
            if (type == AssetType.Unknown)
                throw new BusinessException("Asset type is required.");
            if (string.IsNullOrWhiteSpace(description))
                throw new BusinessException("Asset description is required.");

            CustomerId = customerId;
            Type = type;
            Description = description.Trim();
            // A blank or whitespace serial number is stored as null, not as an empty string, so
            // checking for null is enough to find assets without one.
            SerialNumber = string.IsNullOrWhiteSpace(serialNumber) ? null : serialNumber.Trim();
        }

        public Guid CustomerId { get; private set; }
        public AssetType Type { get; private set; }
        public string Description { get; private set; }
        public string? SerialNumber { get; private set; }
    }

    public enum AssetType
    {
        Unknown = 0,
        Laptop = 1,
        Desktop = 2,
        Server = 3,
        NetworkDevice = 4,
        Printer = 5,
        /// <summary>
        /// Other is 99, which leaves a gap after Printer; code that stores or compares the numbers
        /// must use these exact values.
        /// </summary>
        Other = 99
    }
}
