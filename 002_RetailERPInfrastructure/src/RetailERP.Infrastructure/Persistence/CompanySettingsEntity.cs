/*
 * Holds a company's settings row: trading and registration details, VAT setup, address, default
 * ledger account codes, banking and invoice text, and lists of account codes. DataAnnotations set
 * the key, the required fields and the column lengths. The row carries CompanyId, which the
 * context's query filter compares with the active company id, so a read without IgnoreQueryFilters
 * sees only the active company's settings.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace RetailERP.Infrastructure.Persistence;

public sealed class CompanySettingsEntity
{
    [Key]
    public Guid Id { get; set; }

    [Required]
    [MaxLength(200)]
    public string TradingName { get; set; } = string.Empty;

    [MaxLength(100)]
    public string? CompanyRegistrationNumber { get; set; }

    [MaxLength(50)]
    public string? VatNumber { get; set; }

    public bool IsVatRegistered { get; set; }

    public decimal StandardVatRate { get; set; }

    [MaxLength(50)]
    public string? Telephone { get; set; }

    [MaxLength(200)]
    public string? Email { get; set; }

    [MaxLength(200)]
    public string? AddressLine1 { get; set; }

    [MaxLength(200)]
    public string? AddressLine2 { get; set; }

    [MaxLength(100)]
    public string? Area { get; set; }

    [MaxLength(100)]
    public string? City { get; set; }

    [MaxLength(100)]
    public string? Province { get; set; }

    [MaxLength(20)]
    public string? PostalCode { get; set; }

    /// <summary>
    /// [Required] makes the column non-nullable, and the initializer keeps the property non-null
    /// before a value is assigned.
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string ChartTemplateKey { get; set; } = string.Empty;

    /// <summary>
    /// Default account codes are stored as text of up to 20 characters. GlSalesRevenue's 4100 and
    /// GlCostOfGoodsSold's 5100 fall in the range that BudgetRepository treats as budgetable.
    /// </summary>
    [MaxLength(20)]
    public string GlAccountsReceivable { get; set; } = "1200";

    [MaxLength(20)]
    public string GlSalesRevenue { get; set; } = "4100";

    [MaxLength(20)]
    public string GlVatOutput { get; set; } = "2200";

    [MaxLength(20)]
    public string GlVatInput { get; set; } = "2210";

    [MaxLength(20)]
    public string GlAccountsPayable { get; set; } = "2100";

    [MaxLength(20)]
    public string GlInventory { get; set; } = "1300";

    [MaxLength(20)]
    public string GlCostOfGoodsSold { get; set; } = "5100";

    [MaxLength(200)]
    public string? BranchName { get; set; }

    [MaxLength(2000)]
    public string? Notes { get; set; }

    [MaxLength(200)]
    public string? BankName { get; set; }

    [MaxLength(50)]
    public string? BankAccountNumber { get; set; }

    [MaxLength(200)]
    public string? BankReference { get; set; }

    [MaxLength(500)]
    public string? InvoicePaymentTerms { get; set; }

    [MaxLength(2000)]
    public string? InvoiceFooterText { get; set; }

    [MaxLength(2000)]
    public string? VatCapitalGoodsKeywords { get; set; }

    [MaxLength(2000)]
    public string? VatImportedServicesKeywords { get; set; }

    /// <summary>
    /// Free text of up to 2000 characters. The class sets no format for how the codes are listed,
    /// so each reader parses them itself.
    /// </summary>
    [MaxLength(2000)]
    public string? DwtDividendAccountCodes { get; set; }

    [MaxLength(2000)]
    public string? It3bInterestAccountCodes { get; set; }

    [MaxLength(2000)]
    public string? It3cRoyaltyAccountCodes { get; set; }

    [MaxLength(2000)]
    public string? IntercompanyAccountCodes { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime UpdatedUtc { get; set; }

    public bool SetupCompleted { get; set; }

    /// <summary>
    /// The query filter compares this value with the context's ActiveCompanyId, so it must be set
    /// on insert for the row to appear in that company's queries.
    /// </summary>
    public Guid CompanyId { get; set; }
}
