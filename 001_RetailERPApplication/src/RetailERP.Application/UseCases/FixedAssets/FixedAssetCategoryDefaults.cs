/*
 * Static lookup from asset category to default general-ledger account codes and a useful life in
 * months, with a display label per category. Get reads the fixed map and falls back to the Other
 * entry; Describe maps categories to dropdown text and uses a catch-all label for the rest.
 */
using RetailERP.Application.Dtos.FixedAssets;

namespace RetailERP.Application.UseCases.FixedAssets;

/// <summary>
/// Maps each asset category to the default GL accounts and useful life.
/// </summary>
public static class FixedAssetCategoryDefaults
{
    public sealed record CategoryDefaults(
        string AssetAccountCode,
        string AccumulatedDepreciationAccountCode,
        string DepreciationExpenseAccountCode,
        int DefaultUsefulLifeMonths);

    /// <summary>
    /// Every category shares the same accumulated-depreciation and expense codes, and Other reuses
    /// the Furniture asset code. Computer equipment gets 36 months and every other category gets
    /// 60.
    /// </summary>
    private static readonly IReadOnlyDictionary<FixedAssetCategory, CategoryDefaults> Map =
        new Dictionary<FixedAssetCategory, CategoryDefaults>
        {
            [FixedAssetCategory.Furniture]
                = new("1510", "1590", "6510", 60),
            [FixedAssetCategory.ComputerEquipment]
                = new("1520", "1590", "6510", 36),
            [FixedAssetCategory.ShopEquipment]
                = new("1530", "1590", "6510", 60),
            [FixedAssetCategory.MotorVehicle]
                = new("1540", "1590", "6510", 60),
            [FixedAssetCategory.Other]
                = new("1510", "1590", "6510", 60)
        };

    /// <summary>
    /// A category with no entry, such as an out-of-range enum value, gets the Other defaults
    /// instead of throwing.
    /// </summary>
    public static CategoryDefaults Get(FixedAssetCategory category)
        => Map.TryGetValue(category, out var d) ? d : Map[FixedAssetCategory.Other];

    /// <summary>
    /// Display label for the category dropdown.
    /// </summary>
    public static string Describe(FixedAssetCategory category) => category switch
    {
        FixedAssetCategory.Furniture => "Furniture & Fittings",
        FixedAssetCategory.ComputerEquipment => "Computer Equipment",
        FixedAssetCategory.ShopEquipment => "Shop Equipment & Tools",
        FixedAssetCategory.MotorVehicle => "Motor Vehicles",
        _ => "Other Fixed Asset"
    };
}
