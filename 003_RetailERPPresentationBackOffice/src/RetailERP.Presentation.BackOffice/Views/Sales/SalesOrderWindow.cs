namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>
/// Operator choice when a typed customer account is not on file.
/// </summary>
public enum CustomerNotFoundChoice
{
    /// <summary>Abort the lookup.</summary>
    Cancel,

    /// <summary>Return to the customer entry field so the operator can correct the code.</summary>
    Retype,

    /// <summary>Create a new customer from the failed code.</summary>
    CreateNewCustomer
}

/// <summary>
/// Operator choice when a scanned or typed stock code is not on file.
/// </summary>
/// <remarks>Drives the item-not-found dialog’s Cancel / Retype / Create flow.</remarks>
public enum ItemNotFoundChoice
{
    /// <summary>Abort the panel — clear and return focus home.</summary>
    Cancel,

    /// <summary>Return to the barcode entry field so the operator can re-scan or correct.</summary>
    Retype,

    /// <summary>Open the inline New Item form pre-filled with the failed code.</summary>
    CreateNewItem
}
