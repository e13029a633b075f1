using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.Pricing;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Shared VAT checkbox behaviour for product masters:
/// shop VAT registration decides visibility; product checkbox decides line tax when visible.
/// </summary>
internal static class ProductVatUiHelper
{
    public static void ApplyProductVatCheckboxVisibility(
        FrameworkElement vatLabel,
        CheckBox vatCheckbox,
        bool defaultCheckedWhenVisible = true)
    {
        if (!CompanyVatContext.Current.IsRegistered)
        {
            vatCheckbox.IsChecked = false;
            vatCheckbox.IsEnabled = false;
            vatCheckbox.IsHitTestVisible = false;
            vatLabel.Visibility = Visibility.Collapsed;
            vatCheckbox.Visibility = Visibility.Collapsed;
            return;
        }

        vatLabel.Visibility = Visibility.Visible;
        vatCheckbox.Visibility = Visibility.Visible;
        vatCheckbox.IsEnabled = true;
        vatCheckbox.IsHitTestVisible = true;

        if (vatCheckbox.IsChecked is null && defaultCheckedWhenVisible)
            vatCheckbox.IsChecked = true;
    }

    /// <summary>Line VAT flag from the product master checkbox (never defaults to true).</summary>
    public static bool ResolveProductVatApplicable(CheckBox vatCheckbox) =>
        CompanyVatContext.Current.IsRegistered && (vatCheckbox.IsChecked ?? false);
}
