/*
 * Asset states numbered from 0, so an unset value reads as Active.
 */
namespace RetailERP.Application.Dtos.FixedAssets;

public enum FixedAssetStatus
{
    Active = 0,
    FullyDepreciated = 1,
    Disposed = 2
}
