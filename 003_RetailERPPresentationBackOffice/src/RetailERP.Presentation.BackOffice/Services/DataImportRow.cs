namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Supported bulk-import dataset types.
/// </summary>
public enum DataImportType
{
    /// <summary>Stock items / products or stock balance carry-forward.</summary>
    Products,

    /// <summary>Customer master records.</summary>
    Customers,

    /// <summary>Supplier master records.</summary>
    Suppliers,

    /// <summary>General ledger account opening records.</summary>
    GlAccounts,

    /// <summary>Opening trial-balance rows.</summary>
    OpeningBalances,

    /// <summary>GL period balance rows by month.</summary>
    GlPeriodBalances,

    /// <summary>Debtor opening balances and aging stamps.</summary>
    DebtorBalances,

    /// <summary>Creditor opening balances.</summary>
    CreditorBalances
}
