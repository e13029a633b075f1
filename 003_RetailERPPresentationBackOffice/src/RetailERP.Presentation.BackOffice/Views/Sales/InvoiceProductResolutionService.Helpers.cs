/*
 * Helpers for resolving invoice product codes: they normalise codes to trimmed upper case, carry
 * product lookup results, and open a product-creation dialog that is found by reflection.
 * ShowCreateProductDialogAndReloadAsync ties these steps together: it finds and creates the
 * dialog, prefills its code box, shows it modally and, if the user confirms, calls the supplied
 * reload delegate to check that the product now exists.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Infrastructure.Configuration;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

internal static partial class InvoiceProductResolutionService
{
    /// <summary>
    /// Null or whitespace gives an empty string; otherwise " ab-12 " becomes "AB-12", using
    /// invariant casing so the result does not depend on the user's culture.
    /// </summary>
    internal static string NormalizeProductCode(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        return input.Trim().ToUpperInvariant();
    }

    internal static string NormalizeUpperRequired(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        return input.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Unlike the required variant, blank input gives null instead of an empty string.
    /// </summary>
    internal static string? NormalizeUpperOptional(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        return input.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// True only when text other than whitespace remains after normalising.
    /// </summary>
    internal static bool HasUsableProductCode(string? input)
    {
        return !string.IsNullOrWhiteSpace(NormalizeProductCode(input));
    }

    internal sealed record ProductLookupData(
        Guid ProductId,
        string Sku,
        string Name,
        string Description,
        decimal Price,
        string Category,
        string Barcode,
        bool IsActive,
        bool VatApplicable);

    internal static Window? TryCreateProductDialogInstance(Window owner, string itemCode)
    {
        // Scans every loaded assembly for the first Window type named CreateProductDialog,
        // ignoring case; an assembly whose types cannot be loaded contributes nothing instead of
        // throwing.
        var type = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch { return Array.Empty<Type>(); }
            })
            .FirstOrDefault(t =>
                t.Name.Equals("CreateProductDialog", StringComparison.OrdinalIgnoreCase) &&
                typeof(Window).IsAssignableFrom(t));

        if (type is null) return null;

        // Activator needs a public parameterless constructor and throws without one; the pattern
        // check only catches a result that is not a Window.
        if (Activator.CreateInstance(type) is not Window win) return null;

        win.Owner = owner;
        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        TryPrefillProductDialogCode(win, itemCode);
        return win;
    }

    internal static async Task<bool> ShowCreateProductDialogAndReloadAsync(
        Func<Window> ownerFactory,
        string itemCode,
        Func<string, Task<ProductLookupData?>> reloadAsync)
    {
        // The owner window is obtained from the factory at call time.
        var dlg = TryCreateProductDialogInstance(ownerFactory(), itemCode);
        if (dlg is null) return false;

        // Cancelling or closing the dialog gives anything but true, which returns false without a
        // reload.
        var ok = dlg.ShowDialog();
        if (ok != true) return false;

        // After ConfigureAwait(false) the code may continue off the UI thread, so it only reports
        // whether the reload found the product.
        var reloaded = await reloadAsync(itemCode).ConfigureAwait(false);
        return reloaded is not null;
    }

    private static void TryPrefillProductDialogCode(Window dialog, string itemCode)
    {
        if (string.IsNullOrWhiteSpace(itemCode)) return;

        // Any reflection failure is swallowed, so a failed prefill never stops the dialog from
        // being shown.
        try
        {
            var value = NormalizeProductCode(itemCode);

            var tbType = dialog.GetType();

            // Each name is tried as a field and then as a property; the first TextBox found gets
            // the code, which is selected so typing replaces it.
            string[] candidates =
            {
                "TxtSku", "txtSku",
                "TxtCode", "txtCode",
                "TxtItemNumber", "txtItemNumber"
            };

            foreach (var name in candidates)
            {
                var field = tbType.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (field?.GetValue(dialog) is System.Windows.Controls.TextBox fieldTb)
                {
                    fieldTb.Text = value;
                    fieldTb.SelectAll();
                    return;
                }

                var prop = tbType.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                if (prop?.GetValue(dialog) is System.Windows.Controls.TextBox propTb)
                {
                    propTb.Text = value;
                    propTb.SelectAll();
                    return;
                }
            }
        }
        catch
        {
        }
    }

    private static string? ResolveConnectionString()
    {
        // Passes null and the application base directory to the shared connection string resolver.
        return RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
    }
}
