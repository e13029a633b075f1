namespace RetailERP.Application.Dtos.Compliance;

public sealed record DwtWithholdingLineDto(
    DateTimeOffset IssuedAt,
    string SlipNumber,
    string? BeneficiaryName,
    string? BeneficiaryTaxId,
    decimal GrossAmount,
    decimal WithholdingAmount);

public sealed record ThirdPartyReturnLineDto(
    string ReferenceNumber,
    DateTimeOffset IssuedAt,
    string? BeneficiaryName,
    string? BeneficiaryTaxId,
    decimal GrossAmount,
    decimal WithholdingAmount);

public sealed record It14SdVarianceLineDto(
    string SaleInvoiceNumber,
    string SpecialReceiptNumber,
    string? ReceiptIndex,
    string? BeneficiaryTin,
    DateTimeOffset SaleIssuedAt,
    DateTimeOffset ReceiptIssuedAt,
    decimal InvoiceTotal,
    decimal ReceiptAmount,
    decimal Variance);

public sealed record DocumentRegisterLineDto(
    string DocumentType,
    string DocumentNumber,
    DateTimeOffset IssuedAt,
    string? BeneficiaryName,
    string? BeneficiaryTaxId,
    string? BeneficiaryTin,
    decimal GrossAmount,
    decimal WithholdingAmount);

public sealed record IntercompanyScheduleLineDto(
    DateTime TransactionDate,
    string Reference,
    string Counterparty,
    string Description,
    decimal Debit,
    decimal Credit,
    decimal NetBalance);

public sealed record AdditionalComplianceReportsDto(
    IReadOnlyList<DwtWithholdingLineDto> Dwt001,
    IReadOnlyList<ThirdPartyReturnLineDto> It3b,
    IReadOnlyList<ThirdPartyReturnLineDto> It3c,
    IReadOnlyList<It14SdVarianceLineDto> It14Sd,
    IReadOnlyList<DocumentRegisterLineDto> DocumentRegister,
    IReadOnlyList<IntercompanyScheduleLineDto> IntercompanySchedule);
