namespace RetailERP.Presentation.BackOffice.Views.Shared;

/// <summary>
/// Operator intent when dismissing the account search dialog.
/// </summary>
public enum AccountSearchAction
{
    /// <summary>User chose an existing account row.</summary>
    Select,

    /// <summary>User requested to create a new account while searching.</summary>
    CreateNew,

    /// <summary>User cancelled without a selection or create intent.</summary>
    Cancel
}
