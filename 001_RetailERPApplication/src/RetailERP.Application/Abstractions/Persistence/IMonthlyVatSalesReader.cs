/*
 * Sales totals for one SARS VAT category, as exclusive, VAT and inclusive amounts.
 */
namespace RetailERP.Application.Abstractions.Persistence;

public sealed record VatSalesCategoryTotalDto(
    string SarsVatCategory,
    decimal TotalExcl,
    decimal TotalVat,
    decimal TotalIncl);
