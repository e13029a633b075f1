using System.Windows;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Ensures modal dialogs can signal success/cancel deterministically before closing.
/// </summary>
public static class DialogCloseHelper
{
    public static readonly DependencyProperty CloseSuccessProperty =
        DependencyProperty.RegisterAttached(
            "CloseSuccess",
            typeof(bool?),
            typeof(DialogCloseHelper),
            new PropertyMetadata(null));

    public static bool? GetCloseSuccess(System.Windows.Window window) =>
        (bool?)window.GetValue(CloseSuccessProperty);

    public static void MarkCloseResult(System.Windows.Window window, bool success)
    {
        window.SetValue(CloseSuccessProperty, success);
        try
        {
            window.DialogResult = success;
        }
        catch (InvalidOperationException)
        {
            // Dialog may already be closing; still record success for callers using Close(Window).
        }
    }

    public static void Close(System.Windows.Window window, bool success)
    {
        MarkCloseResult(window, success);
        window.Close();
    }

    public static void CloseCancelled(System.Windows.Window window) => Close(window, false);
}
