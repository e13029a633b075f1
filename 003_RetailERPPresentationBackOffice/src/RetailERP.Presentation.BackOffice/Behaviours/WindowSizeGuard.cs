using System;
using System.Windows;

namespace RetailERP.Presentation.BackOffice;

/// <summary>
/// Ensures every top-level window fits the display with comfortable side margins
/// and does not open wider than 90% of the screen. Applied globally via EventManager.
/// </summary>
public static class WindowSizeGuard
{
    /// <summary>
    /// Guards against registering the class handler twice, since each registration would run the
    /// resize pass again on every Loaded.
    /// </summary>
    private static bool _hooked;

    /// <summary>Call once at app startup (before any Window.Show).</summary>
    public static void EnableGlobally()
    {
        if (_hooked)
            return;
        _hooked = true;

        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnWindowLoaded));
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
            return;

        // Main workspace shell manages its own layout.
        if (window is MainWindow)
            return;
        // Skips any window whose type name contains "Splash", not only SplashScreenWindow.
        if (window.GetType().Name.Contains("Splash"))
            return;

        try
        {
            var screen = SystemParameters.WorkArea;
            var maxW = screen.Width * 0.90;
            var maxH = screen.Height * 0.90;

            // Minimums are applied first so the 90% cap below overrides them.
            if (window.MinWidth > 0 && window.Width < window.MinWidth)
                window.Width = window.MinWidth;
            if (window.MinHeight > 0 && window.Height < window.MinHeight)
                window.Height = window.MinHeight;

            // NaN means no explicit size (auto-sized), so the rendered size is checked instead.
            if (window.Width > maxW || (double.IsNaN(window.Width) && window.ActualWidth > maxW))
                window.Width = maxW;
            if (window.Height > maxH || (double.IsNaN(window.Height) && window.ActualHeight > maxH))
                window.Height = maxH;

            var w = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
            var h = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
            // Centres in the work area, e.g. 1920 wide with a 1000 window gives left 460.
            var left = screen.Left + (screen.Width - w) / 2;
            var top = screen.Top + (screen.Height - h) / 2;
            // Keeps the top-left corner on screen when the window is larger than the work area.
            window.Left = Math.Max(screen.Left, left);
            window.Top = Math.Max(screen.Top, top);
        }
        catch
        {
            // Never block UI if metrics are unavailable.
        }
    }
}
