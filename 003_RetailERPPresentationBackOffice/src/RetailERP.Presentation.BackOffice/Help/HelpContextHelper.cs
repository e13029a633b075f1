/*
 * Binds F1 to HelpNavigation.Open for a fixed section id, marking the key handled. For a Window
 * the handler goes on the window. For another element it waits for Loaded to find the host window,
 * then listens on the element and makes it focusable so it can take key presses.
 */
using System.Windows;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Help;

public static class HelpContextHelper
{
    public static void Attach(Window window, string sectionId)
    {
        window.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                HelpNavigation.Open(window, sectionId, null);
                e.Handled = true;
            }
        };
    }

    public static void Attach(FrameworkElement element, string sectionId)
    {
        element.Loaded += (_, _) =>
        {
            var window = Window.GetWindow(element);
            if (window is null)
            {
                // An element with no host Window gets no F1 handler from this Loaded event.
                return;
            }

            element.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.F1)
                {
                    HelpNavigation.Open(window, sectionId, null);
                    e.Handled = true;
                }
            };

            element.Focusable = true;
        };
    }
}
