namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Categorises which ledger an opening balance journal entry targets.
/// </summary>
public enum JournalTargetKind
{
    /// <summary>General ledger asset, revenue, or expense account.</summary>
    GeneralLedger,

    /// <summary>Customer account debtor ledger.</summary>
    Customer,

    /// <summary>Supplier account creditor ledger.</summary>
    Supplier
}
