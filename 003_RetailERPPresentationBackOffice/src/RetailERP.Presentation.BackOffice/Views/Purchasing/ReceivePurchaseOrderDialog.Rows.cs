/*
 * Nested row and lookup types back the receive-purchase-order window. A product lookup record
 * carries a product's SKU, name and default costs, and LineRow receives one through a callback
 * whenever its product changes. LineRow holds an editable line and raises change notifications.
 * Editing quantity, unit price or tax recomputes the line totals, and editing the inclusive total
 * flows back into the unit price. SupplierListItem builds a one-line supplier label, and
 * ExpenseLine is an init-only record of an expense amount with optional fixed-asset details.
 */
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class ReceivePurchaseOrderDialog : Window
{
    public sealed partial record ProductLookupItem(
        Guid Id,
        string Sku,
        string Name,
        decimal DefaultCostIncl,
        decimal DefaultCostExcl,
        decimal DefaultTax)
    {
        /// <summary>
        /// The primary-constructor parameters seed these fields, and the explicit properties below
        /// reuse the parameter names, so the record generates no properties of its own and reads
        /// these fields instead.
        /// </summary>
        private readonly string _sku = Sku;
        private readonly string _name = Name;
        private readonly decimal _defaultCostIncl = DefaultCostIncl;
        private readonly decimal _defaultCostExcl = DefaultCostExcl;
        private readonly decimal _defaultTax = DefaultTax;
    }

    public sealed partial record ProductLookupItem
    {
        public string Sku
        {
            get => _sku;
            // The init accessor keeps `with` expressions working: they copy the record and then
            // overwrite the field through this setter.
            init => _sku = value;
        }

        public string Name
        {
            get => _name;
            init => _name = value;
        }

        public decimal DefaultCostIncl
        {
            get => _defaultCostIncl;
            init => _defaultCostIncl = value;
        }

        public decimal DefaultCostExcl
        {
            get => _defaultCostExcl;
            init => _defaultCostExcl = value;
        }

        public decimal DefaultTax
        {
            get => _defaultTax;
            init => _defaultTax = value;
        }

        /// <summary>
        /// For example, SKU "A100" and name "BOLT" display as "A100 - BOLT".
        /// </summary>
        public string Display => $"{Sku} - {Name}";
    }

    /// <summary>
    /// Each quantity, unit-price or tax change ends in Recalculate, so TotalIncl and TotalExcl stay
    /// equal to quantity times the current unit costs.
    /// </summary>
    private sealed class LineRow : INotifyPropertyChanged
    {
        private Guid _productId;
        private decimal _quantity;
        private decimal _priceIncl;
        private decimal _totalExcl;
        private decimal _tax;
        private decimal _totalIncl;
        private decimal _discount;
        private string? _notes;
        private string _itemNumber = string.Empty;
        private string _description = string.Empty;
        private bool _isResolvingProduct = false;
        /// <summary>
        /// Maps a product id to lookup data. A null result leaves the current item number and
        /// description untouched.
        /// </summary>
        private readonly Func<Guid, ProductLookupItem?> _resolveProduct;

        public LineRow(Func<Guid, ProductLookupItem?> resolveProduct)
        {
            _resolveProduct = resolveProduct;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public Guid ProductId
        {
            get => _productId;
            set
            {
                if (_productId == value) return;
                _productId = value;
                OnPropertyChanged(nameof(ProductId));
                // Clearing the product also clears the text fields, so no stale SKU or name is
                // left on an emptied line.
                if (_productId == Guid.Empty)
                {
                    ItemNumber = string.Empty;
                    Gr = string.Empty;
                    return;
                }

                var resolved = _resolveProduct(_productId);
                if (resolved is not null)
                {
                    ItemNumber = resolved.Sku;
                    Gr = resolved.Name;
                }
            }
        }

        public string ItemNumber
        {
            get => _itemNumber;
            set
            {
                // Unlike the numeric setters, this one has no equality check, so every assignment
                // raises a notification.
                var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
                _itemNumber = normalized;
                OnPropertyChanged(nameof(ItemNumber));
            }
        }

        /// <summary>
        /// Stores the line description, which is trimmed and upper-cased like ItemNumber.
        /// </summary>
        public string Gr
        {
            get => _description;
            set
            {
                var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
                _description = normalized;
                OnPropertyChanged(nameof(Gr));
            }
        }

        public decimal Quantity
        {
            get => _quantity;
            set
            {
                // Negative input is clamped to zero rather than rejected.
                var normalized = value < 0m ? 0m : value;
                if (_quantity == normalized) return;
                _quantity = normalized;
                OnPropertyChanged(nameof(Quantity));
                Recalculate();
            }
        }

        public decimal PriceIncl
        {
            get => _priceIncl;
            set
            {
                var normalized = value < 0m ? 0m : value;
                if (_priceIncl == normalized) return;
                _priceIncl = normalized;
                OnPropertyChanged(nameof(PriceIncl));
                // CostIncl and CostExcl are both computed from PriceIncl, so bindings to them are
                // told to refresh too.
                OnPropertyChanged(nameof(CostIncl));
                OnPropertyChanged(nameof(CostExcl));
                Recalculate();
            }
        }

        public decimal TotalExcl
        {
            get => _totalExcl;
            private set
            {
                if (_totalExcl == value) return;
                _totalExcl = value;
                OnPropertyChanged(nameof(TotalExcl));
            }
        }

        public decimal Tax
        {
            get => _tax;
            set
            {
                var normalized = value < 0m ? 0m : value;
                if (_tax == normalized) return;
                _tax = normalized;
                OnPropertyChanged(nameof(Tax));
                // Tax is a per-unit amount subtracted from PriceIncl, so changing it changes
                // CostExcl.
                OnPropertyChanged(nameof(CostExcl));
                Recalculate();
            }
        }

        public decimal TotalIncl
        {
            get => _totalIncl;
            set
            {
                var normalized = value < 0m ? 0m : value;
                // TotalIncl is line quantity * unit cost; edit it by adjusting unit cost.
                if (Quantity <= 0m)
                    Quantity = 1m;
                // For example, with Quantity 4, entering 100 sets PriceIncl to 25, and Recalculate
                // then stores 100 again. With Quantity 3, 100/3 is rounded to decimal precision,
                // so the recomputed total comes back slightly below 100.
                var unitIncl = Quantity <= 0m ? 0m : normalized / Quantity;
                PriceIncl = unitIncl;
            }
        }

        public decimal Discount
        {
            get => _discount;
            set
            {
                // Discount is stored and notified but does not trigger Recalculate, so neither
                // total includes it.
                var normalized = value < 0m ? 0m : value;
                if (_discount == normalized) return;
                _discount = normalized;
                OnPropertyChanged(nameof(Discount));
            }
        }

        public string? Notes
        {
            get => _notes;
            set
            {
                if (_notes == value) return;
                _notes = value;
                OnPropertyChanged(nameof(Notes));
            }
        }

        /// <summary>
        /// Within these types the flag is only stored and announced.
        /// </summary>
        public bool IsResolvingProduct
        {
            get => _isResolvingProduct;
            set
            {
                if (_isResolvingProduct == value) return;
                _isResolvingProduct = value;
                OnPropertyChanged(nameof(IsResolvingProduct));
            }
        }

        public decimal CostIncl
        {
            get => PriceIncl;
        }

        public decimal CostExcl
        {
            get
            {
                // For example, PriceIncl 10 with Tax 12 gives -2, which is reported as 0.
                var excl = PriceIncl - Tax;
                return excl < 0m ? 0m : excl;
            }
            set
            {
                var normalized = value < 0m ? 0m : value;
                // For example, with Tax 1.50, setting CostExcl to 10 makes PriceIncl 11.50.
                PriceIncl = normalized + Tax;
            }
        }

        /// <summary>
        /// Fills whichever of the inclusive or exclusive cost is missing from the other plus tax.
        /// It infers tax from their difference when no tax is given.
        /// </summary>
        public void ApplyDefaultCosts(decimal costIncl, decimal costExcl, decimal tax)
        {
            var normalizedTax = tax < 0m ? 0m : tax;
            var normalizedIncl = costIncl < 0m ? 0m : costIncl;
            var normalizedExcl = costExcl < 0m ? 0m : costExcl;

            // For example, incl 0, excl 10 and tax 1.5 give incl 11.5.
            if (normalizedIncl <= 0m && normalizedExcl > 0m)
                normalizedIncl = normalizedExcl + normalizedTax;

            if (normalizedExcl <= 0m && normalizedIncl > 0m)
                normalizedExcl = normalizedIncl - normalizedTax;

            // Excl goes negative when incl is below tax, for example incl 1 and tax 2. It is
            // floored at zero here.
            if (normalizedExcl < 0m) normalizedExcl = 0m;

            // For example, incl 11.5, excl 10 and tax 0 give tax 1.5.
            if (normalizedTax <= 0m && normalizedIncl > 0m && normalizedExcl > 0m)
                normalizedTax = normalizedIncl - normalizedExcl;

            // Tax is assigned before PriceIncl, so the Recalculate run by the PriceIncl setter
            // sees the new tax in CostExcl. When PriceIncl is unchanged, the Tax setter's own
            // Recalculate has already updated the totals.
            Tax = normalizedTax;
            PriceIncl = normalizedIncl > 0m ? normalizedIncl : (normalizedExcl + normalizedTax);
        }

        public void Recalculate()
        {
            // Goes through the private helper because the public TotalIncl setter rewrites
            // PriceIncl, which would call Recalculate again.
            SetComputedTotalIncl(Quantity * PriceIncl);
            TotalExcl = Quantity * CostExcl;
        }

        private void SetComputedTotalIncl(decimal value)
        {
            // Writing the field directly sets the total without redistributing it into the unit
            // price. The equality check avoids redundant notifications.
            if (_totalIncl == value) return;
            _totalIncl = value;
            OnPropertyChanged(nameof(TotalIncl));
        }

        /// <summary>
        /// Every caller here passes nameof explicitly, so the caller-member default is not relied
        /// on.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private sealed class SupplierListItem
    {
        public SupplierListItem(SupplierEntity supplier)
        {
            Supplier = supplier;
        }

        public SupplierEntity Supplier { get; }

        public string DisplayText
        {
            get
            {
                // Null supplier fields are treated as empty strings.
                var code = (Supplier.SupplierCode ?? string.Empty).Trim();
                var name = (Supplier.DisplayName ?? string.Empty).Trim();
                var contact = (Supplier.ContactName ?? string.Empty).Trim();
                var phone = (Supplier.Phone ?? string.Empty).Trim();
                var email = (Supplier.Email ?? string.Empty).Trim();

                var parts = new List<string>();

                if (!string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(name))
                    parts.Add($"{code} - {name}".Trim(' ', '-'));

                if (!string.IsNullOrWhiteSpace(contact)) parts.Add($"ATT: {contact}");
                if (!string.IsNullOrWhiteSpace(phone)) parts.Add($"TEL: {phone}");
                if (!string.IsNullOrWhiteSpace(email)) parts.Add($"EMAIL: {email}");

                // For example, code "S01", name "NORTH" and contact "JO" give "S01 - NORTH | ATT:
                // JO". Empty parts are skipped entirely.
                return string.Join(" | ", parts);
            }
        }
    }

    /// <summary>
    /// An init-only expense entry. The fixed-asset fields are nullable, so they can stay unset when
    /// IsCapitalAsset is false.
    /// </summary>
    private sealed class ExpenseLine
    {
        public bool   IsCapitalAsset    { get; init; }
        public FixedAssetCategory? Category { get; init; }
        public int?   UsefulLifeMonths  { get; init; }
        public decimal? ResidualValue   { get; init; }
        public string AccountDisplay    { get; init; } = string.Empty;
        public Guid   AccountId         { get; init; }
        public string Description       { get; init; } = string.Empty;
        public decimal AmountExVat      { get; init; }
        public decimal VatAmount        { get; init; }
        /// <summary>
        /// Computed on each read, so it cannot drift from the two amounts.
        /// </summary>
        public decimal Total            => AmountExVat + VatAmount;
    }
}
