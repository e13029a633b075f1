namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

/// <summary>
/// Operator choice for managing a faulty stock receipt returned by a supplier.
/// </summary>
public enum FaultyStockMode
{
    /// <summary>Despatch faulty goods back to the supplier for repair.</summary>
    DespatchToSupplier,

    /// <summary>Receive replacement stock against a warranty or exchange claim.</summary>
    ReceiveReplacedStock,

    /// <summary>Receive a supplier credit note against a warranty or exchange claim.</summary>
    ReceiveCreditNote
}
