/*
 * Compares two amounts; Variance is stored as supplied, not computed; Notes may be null.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record It14SdVarianceLineDto(
    string Section,
    decimal ReturnAmount,
    decimal LedgerAmount,
    decimal Variance,
    string? Notes);
