/*
 * Immutable request with an asset's editable fields, including a category, useful life in months
 * and residual value; the nullable text fields may be null, and PostedBy defaults to null.
 */
using System;

namespace RetailERP.Application.Dtos.FixedAssets;

public sealed record UpdateFixedAssetRequest(
    Guid AssetId,
    string Description,
    FixedAssetCategory Category,
    string? SerialNumber,
    string? Location,
    string? Notes,
    string? SupplierReference,
    int UsefulLifeMonths,
    decimal ResidualValue,
    string? PostedBy = null);
