/*
 * Immutable pair of company VAT registration flag and rate.
 */
namespace RetailERP.Presentation.BackOffice.Services;

public sealed record CompanyVatSnapshot(bool IsRegistered, decimal VatRateDecimal);
