/*
 * Holds a fixed set of chart-of-accounts templates keyed by string constants. AllKeys lists the
 * three keys, Describe turns a key into display text, and GetAccounts returns the code/name pairs
 * for a key. The retail standard template has a control account at each thousand with detail
 * accounts beneath it. The two minimal templates share one builder, which adds the VAT accounts
 * only when asked.
 */
namespace RetailERP.Infrastructure.Setup;

/// <summary>
/// Built-in chart templates users can apply.
/// </summary>
public static class ChartOfAccountsTemplateCatalog
{
    public const string SouthAfricaRetailStandard = "SA_RETAIL_STANDARD";
    public const string MinimalVat = "MINIMAL_VAT";
    public const string MinimalNonVat = "MINIMAL_NON_VAT";

    public static IReadOnlyList<string> AllKeys { get; } =
    [
        SouthAfricaRetailStandard,
        MinimalVat,
        MinimalNonVat,
    ];

    /// <summary>
    /// An unknown key is returned as its own description instead of throwing, unlike GetAccounts.
    /// </summary>
    public static string Describe(string key) => key switch
    {
        SouthAfricaRetailStandard => "South Africa retail-style chart (assets, VAT, income, COS, common expenses)",
        MinimalVat => "Minimal chart with VAT input/output accounts",
        MinimalNonVat => "Minimal chart without VAT balance sheet accounts (use when not VAT-registered)",
        _ => key
    };

    /// <summary>
    /// Any key outside the three constants, including null, reaches the discard arm and throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static IReadOnlyList<(string Code, string Name)> GetAccounts(string templateKey) =>
        templateKey switch
        {
            SouthAfricaRetailStandard => SouthAfricaStandard(),
            MinimalVat => MinimalCore(includeVat: true),
            MinimalNonVat => MinimalCore(includeVat: false),
            _ => throw new ArgumentOutOfRangeException(nameof(templateKey), templateKey, "Unknown chart template.")
        };

    private static IReadOnlyList<(string Code, string Name)> SouthAfricaStandard() =>
    [
        ("1000", "Assets - Control"),
        ("1100", "Cash on Hand"),
        ("1110", "Bank - Current Account"),
        ("1200", "Accounts Receivable (Debtors) - Control"),
        ("1300", "Inventory - Control"),
        ("2000", "Liabilities - Control"),
        ("2100", "Accounts Payable (Creditors) - Control"),
        ("2200", "VAT Output (VAT Payable)"),
        ("2210", "VAT Input (VAT Receivable)"),
        ("3000", "Equity - Control"),
        ("3100", "Owner's Capital"),
        ("3200", "Retained Earnings"),
        ("4000", "Income - Control"),
        ("4100", "Sales"),
        ("4200", "Sales Returns / Allowances"),
        ("5000", "Cost of Sales - Control"),
        ("5100", "Purchases / Cost of Goods Sold"),
        ("6000", "Expenses - Control"),
        ("6100", "Rent Expense"),
        ("6200", "Salaries & Wages"),
        ("6300", "Utilities"),
        ("6400", "Bank Charges")
    ];

    /// <summary>
    /// The minimal charts leave out the control accounts and cash on hand; includeVat decides
    /// whether both VAT accounts are present.
    /// </summary>
    private static IReadOnlyList<(string Code, string Name)> MinimalCore(bool includeVat)
    {
        var list = new List<(string Code, string Name)>
        {
            ("1100", "Bank - Current Account"),
            ("1200", "Accounts Receivable (Debtors) - Control"),
            ("1300", "Inventory - Control"),
            ("2100", "Accounts Payable (Creditors) - Control"),
            ("3100", "Owner's Capital"),
            ("4100", "Sales"),
            ("5100", "Purchases / Cost of Goods Sold")
        };

        if (includeVat)
        {
            // Inserting at 4 and then at 5 places the two VAT accounts after 2100 and before 3100,
            // so codes stay in ascending order: 2100, 2200, 2210, 3100. Reversing the two inserts
            // would put 2210 before 2200.
            list.Insert(4, ("2200", "VAT Output (VAT Payable)"));
            list.Insert(5, ("2210", "VAT Input (VAT Receivable)"));
        }

        return list;
    }
}
