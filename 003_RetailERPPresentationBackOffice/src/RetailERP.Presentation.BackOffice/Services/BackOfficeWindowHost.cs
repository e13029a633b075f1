/*
 * Tracks sub-windows owned by one main window and stands in for the Windows taskbar for them. Open
 * registers a window once and hooks its StateChanged and Closed events. A minimize routes to
 * MinimizeToTaskbar, which hides the window and adds a button to the host panel. That button, or a
 * later Focus, restores the window with its saved bounds and state, and Closed routes to Remove.
 * Each entry's SuppressStateChange flag stops the host's own WindowState writes from re-entering
 * the state handler. WindowsChanged fires after each open, minimize, restore and close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>
/// Hosts Back Office sub-windows with single intended entry, focus-on-reopen,
/// and taskbar-style restore/minimize without ShowInTaskbar.
/// </summary>
public sealed class BackOfficeWindowHost
{
    /// <summary>
    /// Per-window state held by the host for as long as the window stays in the list.
    /// </summary>
    private sealed class HostedWindow
    {
        public Window Window { get; }
        public string Title { get; }
        public Button? TaskbarButton { get; set; }
        public bool IsMinimizedToTaskbar { get; set; }
        /// <summary>
        /// True only while the host itself is changing WindowState, so OnWindowStateChanged ignores
        /// those changes.
        /// </summary>
        public bool SuppressStateChange { get; set; }
        /// <summary>
        /// Captured when the window is hidden to the panel, and reapplied on restore.
        /// </summary>
        public Rect RestoreBounds { get; set; }
        /// <summary>
        /// Last non-minimized state seen, so a restore can return the window to Maximized.
        /// </summary>
        public WindowState SavedWindowState { get; set; }

        public HostedWindow(Window window, string title)
        {
            Window = window;
            Title = title;
        }
    }

    private readonly Window _owner;
    private readonly Panel _taskbarPanel;
    private readonly UIElement? _taskbarHostBorder;
    private readonly List<HostedWindow> _windows = new();

    /// <summary>
    /// Reassigned by every constructor call, so it refers to the most recently created host.
    /// </summary>
    public static BackOfficeWindowHost? Current { get; private set; }

    public event EventHandler? WindowsChanged;

    /// <summary>
    /// True when at least one hosted window is not hidden to the panel.
    /// </summary>
    public bool HasWindowsOnScreen => _windows.Any(w => !w.IsMinimizedToTaskbar);

    public BackOfficeWindowHost(Window owner, Panel taskbarPanel, UIElement? taskbarHostBorder = null)
    {
        _owner = owner;
        _taskbarPanel = taskbarPanel;
        _taskbarHostBorder = taskbarHostBorder;
        Current = this;
    }

    public void Open(Window window, string? title = null)
    {
        // Matches by Window reference, so opening the same instance again only focuses it.
        var existing = _windows.FirstOrDefault(w => w.Window == window);
        if (existing is not null)
        {
            Focus(existing);
            return;
        }

        // Uses the given title, else the window's own Title, else "Window".
        title = string.IsNullOrWhiteSpace(title)
            ? (string.IsNullOrWhiteSpace(window.Title) ? "Window" : window.Title)
            : title;

        window.Owner = _owner;
        // Restore/minimize is handled by the host taskbar — no separate Windows taskbar entry.
        window.ShowInTaskbar = false;
        // CenterScreen is changed to CenterOwner so the window opens over the main window.
        if (window.WindowStartupLocation == WindowStartupLocation.CenterScreen)
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var hosted = new HostedWindow(window, title);
        _windows.Add(hosted);

        window.StateChanged += (_, _) => OnWindowStateChanged(hosted);
        window.Closed += (_, _) => Remove(hosted);

        window.Show();
        window.Activate();
        WindowsChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool TryFocusExisting<T>() where T : Window
    {
        // Returns the first hosted window of type T that is still loaded, if there is one.
        var existing = _windows.FirstOrDefault(w => w.Window is T && w.Window.IsLoaded);
        if (existing is null)
            return false;

        Focus(existing);
        return true;
    }

    private void Focus(HostedWindow hosted)
    {
        if (hosted.IsMinimizedToTaskbar)
        {
            RestoreFromTaskbar(hosted);
            return;
        }

        var w = hosted.Window;
        if (w.WindowState == WindowState.Minimized)
            w.WindowState = WindowState.Normal;

        w.Show();
        w.Activate();
    }

    private void OnWindowStateChanged(HostedWindow hosted)
    {
        if (hosted.SuppressStateChange)
            return;

        var w = hosted.Window;
        if (w.WindowState == WindowState.Minimized)
        {
            MinimizeToTaskbar(hosted);
            return;
        }

        // Records Normal or Maximized for use by RestoreFromTaskbar.
        hosted.SavedWindowState = w.WindowState;
    }

    private void MinimizeToTaskbar(HostedWindow hosted)
    {
        if (hosted.IsMinimizedToTaskbar)
            return;

        var w = hosted.Window;
        // Bounds are captured before WindowState is changed below.
        hosted.RestoreBounds = GetRestoreBounds(w);
        // Prevents a restore from reapplying Minimized.
        if (hosted.SavedWindowState == WindowState.Minimized)
            hosted.SavedWindowState = WindowState.Normal;

        hosted.IsMinimizedToTaskbar = true;
        hosted.SuppressStateChange = true;
        try
        {
            // The window is set to Normal before Hide, so it is hidden in the normal state and a
            // later Show does not bring it back minimized.
            w.WindowState = WindowState.Normal;
            ApplyBounds(w, hosted.RestoreBounds);
            w.Hide();
        }
        finally
        {
            hosted.SuppressStateChange = false;
        }

        // The label is cut to 32 characters, with the full title in the tooltip. Tag holds the
        // hosted entry.
        var button = new Button
        {
            Content = Truncate(hosted.Title, 32),
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(10, 4, 10, 4),
            ToolTip = hosted.Title,
            Tag = hosted,
            Background = new SolidColorBrush(Color.FromRgb(232, 238, 247)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(197, 208, 222)),
            BorderThickness = new Thickness(1),
            Foreground = new SolidColorBrush(Color.FromRgb(31, 58, 95)),
            FontSize = 12
        };
        button.Click += (_, _) => RestoreFromTaskbar(hosted);

        hosted.TaskbarButton = button;
        _taskbarPanel.Children.Add(button);
        UpdateTaskbarVisibility();
        WindowsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RestoreFromTaskbar(HostedWindow hosted)
    {
        if (!hosted.IsMinimizedToTaskbar)
            return;

        hosted.IsMinimizedToTaskbar = false;
        if (hosted.TaskbarButton is not null)
        {
            _taskbarPanel.Children.Remove(hosted.TaskbarButton);
            hosted.TaskbarButton = null;
        }

        var w = hosted.Window;
        var bounds = hosted.RestoreBounds;
        var savedState = hosted.SavedWindowState;

        hosted.SuppressStateChange = true;
        try
        {
            // The order here is Normal, then bounds, then Show, and only then Maximized if that
            // was saved. This keeps the saved bounds as the window's normal size underneath a
            // maximize.
            w.WindowState = WindowState.Normal;
            ApplyBounds(w, bounds);
            w.Show();
            w.WindowState = savedState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            w.Activate();
        }
        finally
        {
            hosted.SuppressStateChange = false;
        }

        UpdateTaskbarVisibility();
        WindowsChanged?.Invoke(this, EventArgs.Empty);
    }

    private static Rect GetRestoreBounds(Window window)
    {
        // Falls back to Left/Top with the actual size, or Width/Height if the actual size is still
        // zero, when RestoreBounds is empty or has no area.
        var bounds = window.RestoreBounds;
        if (!IsValidBounds(bounds))
        {
            bounds = new Rect(
                window.Left,
                window.Top,
                window.ActualWidth > 0 ? window.ActualWidth : window.Width,
                window.ActualHeight > 0 ? window.ActualHeight : window.Height);
        }

        return bounds;
    }

    private static void ApplyBounds(Window window, Rect bounds)
    {
        // Empty or zero-area bounds leave the window's position and size unchanged.
        if (!IsValidBounds(bounds))
            return;

        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = bounds.Width;
        window.Height = bounds.Height;
    }

    private static bool IsValidBounds(Rect bounds) =>
        !bounds.IsEmpty && bounds.Width > 0 && bounds.Height > 0;

    private void Remove(HostedWindow hosted)
    {
        // A window closed while hidden to the panel also loses its button.
        if (hosted.TaskbarButton is not null)
            _taskbarPanel.Children.Remove(hosted.TaskbarButton);

        _windows.Remove(hosted);
        UpdateTaskbarVisibility();
        WindowsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateTaskbarVisibility()
    {
        // The panel, and the optional border, collapse when no buttons remain.
        var visible = _taskbarPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _taskbarPanel.Visibility = visible;
        if (_taskbarHostBorder is not null)
            _taskbarHostBorder.Visibility = visible;
    }

    private static string Truncate(string value, int maxLength)
    {
        if (value.Length <= maxLength)
            return value;

        // Example: a 40-character title with maxLength 32 keeps the first 31 characters plus "…",
        // giving exactly 32. The method assumes maxLength is at least 1.
        return value[..(maxLength - 1)] + "…";
    }
}
