/*
 * Describes a product, built from a name and a category and then filled in through setter methods
 * that enforce rules depending on its class. The class number is limited to 0 or 1. Class 1 is
 * treated as a stock item and is the default, so a new product must have a valid CostExVat before
 * SetCost succeeds. Class 0 turns off serial tracking. Because SetCost and SetSerialTracking read
 * Class, call SetClassification before them when changing both. Price and VAT fields are stored as
 * given and never derived from one another.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.MasterData
{
    public sealed class Product : EntityBase
    {
        public Product(string name, Guid categoryId)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new BusinessException("Product name is required.");
            if (categoryId == Guid.Empty)
                throw new BusinessException("CategoryId is required.");

            Name = name.Trim();
            CategoryId = categoryId;
        }

        public string Name { get; private set; }
        public Guid CategoryId { get; private set; }
        public string? SKU { get; private set; }
        public string? Barcode { get; private set; }
        public string? Description { get; private set; }
        /// <summary>
        /// A new product starts active, VAT-applicable and in class 1.
        /// </summary>
        public bool Active { get; private set; } = true;
        public int Class { get; private set; } = 1;
        public decimal? CostExVat { get; private set; }
        public decimal? CostInclVat { get; private set; }
        public bool VatApplicable { get; private set; } = true;
        public decimal? MarkupPercent { get; private set; }
        public decimal? SellExVat { get; private set; }
        public decimal? SellInclVat { get; private set; }
        public bool SellPriceOverridden { get; private set; }
        public bool TrackSerialNumbers { get; private set; }
        public bool TrackSubSerialNumbers { get; private set; }
        /// <summary>
        /// StockOnHand stays null until SetStock is called, so null means it was never set, not
        /// zero.
        /// </summary>
        public decimal? StockOnHand { get; private set; }

        /// <summary>
        /// Runs the same checks as the constructor. Only the name is trimmed, and the SKU, barcode
        /// and description are stored exactly as passed, including null.
        /// </summary>
        public void SetBasicInfo(string name, Guid categoryId, string? sku, string? barcode, string? description)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new BusinessException("Product name is required.");
            if (categoryId == Guid.Empty)
                throw new BusinessException("CategoryId is required.");

            Name = name.Trim();
            CategoryId = categoryId;
            SKU = sku;
            Barcode = barcode;
            Description = description;
        }

        public void SetClassification(int productClass)
        {
            // Any value other than 0 or 1, such as 2, throws.
            if (productClass != 0 && productClass != 1)
                throw new BusinessException("Invalid product class.");
            Class = productClass;
            // Moving to class 0 clears both tracking flags. Moving to class 1 leaves them as they
            // are.
            if (Class == 0)
            {
                TrackSerialNumbers = false;
                TrackSubSerialNumbers = false;
            }
        }

        public void SetVat(bool vatApplicable)
        {
            VatApplicable = vatApplicable;
        }

        public void SetCost(decimal? costExVat, decimal? costInclVat)
        {
            // In class 1, a null or negative costExVat throws, while zero is accepted. In class 0,
            // any value passes, including null. CostInclVat is never checked.
            if (Class == 1 && (!costExVat.HasValue || costExVat < 0))
                throw new BusinessException("CostExVat is required for stock items.");
            CostExVat = costExVat;
            CostInclVat = costInclVat;
        }

        /// <summary>
        /// All four values are stored without checks or calculation. For example, a markup of 25
        /// with a SellExVat of 100 is kept as given, whatever the cost.
        /// </summary>
        public void SetPricing(decimal? markupPercent, decimal? sellExVat, decimal? sellInclVat, bool overridden)
        {
            MarkupPercent = markupPercent;
            SellExVat = sellExVat;
            SellInclVat = sellInclVat;
            SellPriceOverridden = overridden;
        }

        /// <summary>
        /// In class 0, the call (true, false) throws. In any class, (false, true) throws. Turning
        /// serial tracking off requires also passing false for sub-serial tracking.
        /// </summary>
        public void SetSerialTracking(bool trackSerialNumbers, bool trackSubSerialNumbers)
        {
            if (Class != 1 && trackSerialNumbers)
                throw new BusinessException("Only stock items can use serial number tracking.");
            if (!trackSerialNumbers && trackSubSerialNumbers)
                throw new BusinessException("Sub-serial tracking requires serial number tracking to be enabled.");
            TrackSerialNumbers = trackSerialNumbers;
            TrackSubSerialNumbers = trackSubSerialNumbers;
        }

        public void SetActive(bool active)
        {
            Active = active;
        }

        /// <summary>
        /// Overwrites the quantity directly, with no check on sign or link to inventory
        /// transactions.
        /// </summary>
        public void SetStock(decimal quantity)
        {
            StockOnHand = quantity;
        }
    }
}
