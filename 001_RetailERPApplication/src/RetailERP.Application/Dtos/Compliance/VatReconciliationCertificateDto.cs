/*
 * Carries one period's VAT reconciliation: output and input tax per the VAT201 return and per the
 * trial balance, schedule totals, and match and validation outcomes with messages.
 */
namespace RetailERP.Application.Dtos.Compliance;

public sealed record VatReconciliationCertificateDto(
    DateTime PeriodFrom,
    DateTime PeriodTo,
    string CompanyName,
    string VatRegistrationNumber,
    decimal OutputTaxPerVat201,
    decimal InputTaxPerVat201,
    decimal NetVatPerVat201,
    decimal OutputTaxPerTrialBalance,
    decimal InputTaxPerTrialBalance,
    decimal OutputScheduleTotal,
    decimal InputScheduleTotal,
    bool SchedulesMatchJournals,
    bool SystemValidationPassed,
    IReadOnlyList<string> ValidationMessages);
