using RetailERP.Application.Accounting;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Journal reference and account code prefixes used to read sub-ledger balances from the general ledger.
/// </summary>
public static class ExternalJournalLedgerPrefixes
{
    /// <summary>Sale journal key prefix (see <c>InvoicePostingQueries.BuildSaleJournalKey</c>).</summary>
    public const string SalesInvoicePrefix = "SALE|";

    /// <summary>Customer credit note journal reference prefix (see <c>PostCustomerCreditNoteHandler</c>).</summary>
    public const string CustomerCreditNotePrefix = "CN|";

    public const string AccountsReceivablePrefix = CompanyGlCodes.DefaultAccountsReceivable;

    /// <summary>Control account codes such as <c>AR-CTRL-1000</c>.</summary>
    public const string ControlAccountArPrefix = "AR-CTRL";

    public const string AccountsPayablePrefix = CompanyGlCodes.DefaultAccountsPayable;
}
