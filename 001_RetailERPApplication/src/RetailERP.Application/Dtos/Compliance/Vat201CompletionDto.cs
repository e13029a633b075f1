/*
 * Carries one VAT 201 return for a date range as immutable data: company name and VAT registration
 * number, fifteen box amounts, journal output and input VAT totals, and a flag for reconciliation
 * to control accounts.
 */
namespace RetailERP.Application.Dtos.Compliance;

/// <summary>
/// As a positional record, each parameter becomes an init-only property, and two instances are
/// equal when all their values match.
/// </summary>
public sealed record Vat201CompletionDto(
    DateTime PeriodFrom,
    DateTime PeriodTo,
    string CompanyName,
    string VatRegistrationNumber,
    decimal Box1StandardRatedSuppliesIncl,
    decimal Box2ZeroRatedSupplies,
    decimal Box3ExemptSupplies,
    decimal Box4TotalOutputTax,
    decimal Box5InputTaxCreditable,
    decimal Box6Adjustments,
    decimal Box7TotalInputTax,
    decimal Box8CapitalGoodsInput,
    decimal Box9OtherGoodsInput,
    decimal Box10AdjustmentsToInputTax,
    decimal Box11ImportedServices,
    decimal Box12ChangeInUseAdjustments,
    decimal Box13OtherInputAdjustments,
    decimal Box14TotalInputTaxForPeriod,
    decimal Box15NetVatPayableOrRefund,
    decimal JournalVatOutput,
    decimal JournalVatInput,
    bool ReconciledToControlAccounts
);
