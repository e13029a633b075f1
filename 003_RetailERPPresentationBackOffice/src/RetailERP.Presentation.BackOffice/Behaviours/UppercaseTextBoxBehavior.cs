using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RetailERP.Presentation.BackOffice.Views.Setup;
using RetailERP.Presentation.BackOffice.Views.Shared;

namespace RetailERP.Presentation.BackOffice;

public static class UppercaseTextBoxBehavior
{
    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEmail(DependencyObject element, bool value)
        => element.SetValue(IsEmailProperty, value);
    public static bool GetIsEmail(DependencyObject element)
        => (bool)element.GetValue(IsEmailProperty);

    public static void SetIsLicenceKey(DependencyObject element, bool value)
        => element.SetValue(IsLicenceKeyProperty, value);
    public static bool GetIsLicenceKey(DependencyObject element)
        => (bool)element.GetValue(IsLicenceKeyProperty);

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool),
            typeof(UppercaseTextBoxBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty IsEmailProperty =
        DependencyProperty.RegisterAttached("IsEmail", typeof(bool),
            typeof(UppercaseTextBoxBehavior),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsLicenceKeyProperty =
        DependencyProperty.RegisterAttached("IsLicenceKey", typeof(bool),
            typeof(UppercaseTextBoxBehavior),
            new PropertyMetadata(false));

    private static bool _globalHooked;

    public static void EnableGlobally()
    {
        if (_globalHooked)
            return;

        _globalHooked = true;
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));

        EventManager.RegisterClassHandler(
            typeof(Window),
            UIElement.PreviewTextInputEvent,
            new TextCompositionEventHandler(OnWindowPreviewTextInput),
            handledEventsToo: true);
    }

    private static void OnWindowPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.OriginalSource is not TextBox tb)
            return;
        if (ShouldPreserveCase(tb))
            return;

        var uppercased = e.Text.ToUpperInvariant();
        if (string.Equals(e.Text, uppercased, StringComparison.Ordinal))
            return;

        e.Handled = true;

        var sel = tb.SelectionStart;
        var selLen = tb.SelectionLength;
        var current = tb.Text ?? string.Empty;
        var newText = current.Remove(sel, selLen).Insert(sel, uppercased);

        tb.Text = newText;
        tb.CaretIndex = sel + uppercased.Length;
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
            return;

        if (IsEmailUiWindow(window))
            MarkEmailFieldsInTree(window);
        else
            ApplyToTree(window);
    }

    private static void ApplyToTree(DependencyObject root)
    {
        if (root is TextBox tb)
        {
            if (GetIsLicenceKey(tb))
                return;

            if (ShouldPreserveCase(tb))
            {
                SetIsEmail(tb, true);
                return;
            }

            SetIsEnabled(tb, true);
        }

        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
            ApplyToTree(VisualTreeHelper.GetChild(root, i));
    }

    private static void MarkEmailFieldsInTree(DependencyObject root)
    {
        if (root is TextBox tb)
            SetIsEmail(tb, true);

        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
            MarkEmailFieldsInTree(VisualTreeHelper.GetChild(root, i));
    }

    private static bool ShouldPreserveCase(TextBox tb)
    {
        if (GetIsLicenceKey(tb))
            return true;

        if (GetIsEmail(tb))
            return true;

        if (LooksLikeEmailField(tb))
        {
            SetIsEmail(tb, true);
            return true;
        }

        if (IsEmailUiWindow(Window.GetWindow(tb)))
        {
            SetIsEmail(tb, true);
            return true;
        }

        return false;
    }

    private static bool IsEmailUiWindow(Window? window)
        => window is EmailSettingsWindow or EmailComposeDialog;

    private static bool LooksLikeEmailField(TextBox tb)
    {
        var name = (tb.Name ?? string.Empty).Trim();
        if (name.Length == 0)
            return (AutomationProperties.GetName(tb) ?? string.Empty).IndexOf("email", StringComparison.OrdinalIgnoreCase) >= 0;

        if (name.IndexOf("email", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (name.Equals("TxtHost", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("TxtUsername", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("TxtFromName", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("TxtDefaultCc", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("TxtTo", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("TxtCc", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("TxtSubject", StringComparison.OrdinalIgnoreCase)) return true;
        if (name.Equals("TxtBody", StringComparison.OrdinalIgnoreCase)) return true;

        return (AutomationProperties.GetName(tb) ?? string.Empty).IndexOf("email", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox tb)
            return;

        if (e.NewValue is bool b && b)
        {
            tb.TextChanged -= TextBox_TextChanged;
            tb.TextChanged += TextBox_TextChanged;
        }
        else
        {
            tb.TextChanged -= TextBox_TextChanged;
        }
    }

    private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        if (!GetIsEnabled(tb))
            return;

        if (ShouldPreserveCase(tb))
            return;

        var current = tb.Text;
        if (string.IsNullOrEmpty(current))
            return;

        var upper = current.ToUpperInvariant();
        if (string.Equals(current, upper, StringComparison.Ordinal))
            return;

        var caret = tb.CaretIndex;
        tb.Text = upper;
        tb.CaretIndex = Math.Min(caret, tb.Text.Length);
    }
}
