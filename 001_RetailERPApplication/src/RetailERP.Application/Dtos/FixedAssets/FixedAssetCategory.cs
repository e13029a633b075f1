/*
 * Asset categories numbered 0 to 3, with Other set apart at 99.
 */
namespace RetailERP.Application.Dtos.FixedAssets;

public enum FixedAssetCategory
{
    Furniture = 0,
    ComputerEquipment = 1,
    ShopEquipment = 2,
    MotorVehicle = 3,
    Other = 99
}
