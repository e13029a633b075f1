/*
 * Picks the general-ledger account code to post to for receivables, sales, VAT output and input,
 * payables, inventory and cost of sales. Each lookup takes either a company settings object or a
 * single configured code, and passes it to Resolve with a built-in default. A missing settings
 * object, a null field or a blank code therefore all yield the default. ResolveAccount adds one
 * more layer on top, so a caller-supplied override beats whatever a settings selector returns.
 */
using RetailERP.Application.Dtos.Setup;

namespace RetailERP.Application.Accounting;

public static class CompanyGlCodes
{
    /// <summary>
    /// Parsed from the same literal as CompanySession.FallbackCompanyId.
    /// </summary>
    public static readonly Guid DefaultCompanyId =
        Guid.Parse("00000001-0000-0000-0000-000000000001");

    public const string DefaultAccountsReceivable = "1200";
    public const string DefaultSalesRevenue = "4100";
    public const string DefaultVatOutput = "2200";
    public const string DefaultVatInput = "2210";
    public const string DefaultAccountsPayable = "2100";
    public const string DefaultInventory = "1300";
    public const string DefaultCostOfGoodsSold = "5100";

    public static string AccountsReceivable(CompanySettingsDto? settings) =>
        Resolve(settings?.GlAccountsReceivable, DefaultAccountsReceivable);

    public static string SalesRevenue(CompanySettingsDto? settings) =>
        Resolve(settings?.GlSalesRevenue, DefaultSalesRevenue);

    public static string VatOutput(CompanySettingsDto? settings) =>
        Resolve(settings?.GlVatOutput, DefaultVatOutput);

    public static string VatInput(CompanySettingsDto? settings) =>
        Resolve(settings?.GlVatInput, DefaultVatInput);

    public static string AccountsPayable(CompanySettingsDto? settings) =>
        Resolve(settings?.GlAccountsPayable, DefaultAccountsPayable);

    public static string AccountsPayableFromMapping(string? configuredCode) =>
        Resolve(configuredCode, DefaultAccountsPayable);

    public static string Inventory(CompanySettingsDto? settings) =>
        Resolve(settings?.GlInventory, DefaultInventory);

    public static string CostOfGoodsSold(CompanySettingsDto? settings) =>
        Resolve(settings?.GlCostOfGoodsSold, DefaultCostOfGoodsSold);

    public static string AccountsReceivableFromMapping(string? configuredCode) =>
        Resolve(configuredCode, DefaultAccountsReceivable);

    public static string SalesRevenueFromMapping(string? configuredCode) =>
        Resolve(configuredCode, DefaultSalesRevenue);

    public static string VatOutputFromMapping(string? configuredCode) =>
        Resolve(configuredCode, DefaultVatOutput);

    public static string InventoryFromMapping(string? configuredCode) =>
        Resolve(configuredCode, DefaultInventory);

    public static string CostOfGoodsSoldFromMapping(string? configuredCode) =>
        Resolve(configuredCode, DefaultCostOfGoodsSold);

    /// <summary>
    /// An override that is not blank wins after trimming; otherwise the selector decides, e.g.
    /// passing VatOutput with no override and null settings gives 2200.
    /// </summary>
    public static string ResolveAccount(
        string? overrideCode,
        CompanySettingsDto? settings,
        Func<CompanySettingsDto?, string> selector)
    {
        if (!string.IsNullOrWhiteSpace(overrideCode))
            return overrideCode.Trim();

        return selector(settings);
    }

    /// <summary>
    /// Null, empty or whitespace-only values fall back; anything else is trimmed, so " 4150 "
    /// becomes "4150".
    /// </summary>
    public static string Resolve(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
