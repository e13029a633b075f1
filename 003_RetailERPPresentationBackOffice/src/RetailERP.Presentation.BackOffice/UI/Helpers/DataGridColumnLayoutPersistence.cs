/*
 * Saves and restores WPF DataGrid column widths and display order in one per-user JSON file, with
 * one entry per grid. EnableGlobally registers class handlers so loaded windows and grids reach
 * TryHookGrid. TryHookGrid hooks a grid at once if it has columns, or otherwise waits for its
 * Columns collection to fill. HookGrid restores the saved layout first and then attaches width,
 * reorder and collection handlers that all feed a debounced save. The timer marshals back to the
 * dispatcher, where FlushSave walks the open windows and rewrites the layout of every hooked grid;
 * unloading a grid saves it immediately and detaches it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice;

public static class DataGridColumnLayoutPersistence
{
    /// <summary>
    /// Defaults to true, so every grid reached after EnableGlobally is persisted unless this is set
    /// to false on it; changing it on a DataGrid hooks or detaches that grid immediately.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(DataGridColumnLayoutPersistence),
            new PropertyMetadata(true, OnIsEnabledChanged));

    /// <summary>
    /// When this is blank or whitespace, ResolveLayoutKey derives a key from the window type and
    /// the grid's name or position.
    /// </summary>
    public static readonly DependencyProperty LayoutKeyProperty =
        DependencyProperty.RegisterAttached(
            "LayoutKey",
            typeof(string),
            typeof(DataGridColumnLayoutPersistence),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Serializes reads and writes of the layout file, because FlushSave can run on the timer
    /// thread when there is no Application dispatcher.
    /// </summary>
    private static readonly object FileLock = new();
    /// <summary>
    /// Per-grid hook state, held weakly so the table does not keep grids alive; CollectGrids and
    /// OnColumnLayoutChanged treat an entry here as meaning the grid is hooked.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, GridHookState> States = new();
    /// <summary>
    /// OnColumnsCollectionChanged only receives the collection as sender, so this maps it back to
    /// its grid.
    /// </summary>
    private static readonly ConditionalWeakTable<System.Collections.ObjectModel.ObservableCollection<DataGridColumn>, DataGrid> ColumnOwners = new();
    private static bool _hooked;
    /// <summary>
    /// Created lazily with an infinite due time and reused; ScheduleSave restarts it on each
    /// change.
    /// </summary>
    private static System.Threading.Timer? _saveTimer;
    /// <summary>
    /// Lets FlushSave do nothing when an earlier queued flush already wrote the pending changes.
    /// </summary>
    private static bool _savePending;

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);

    public static void SetLayoutKey(DependencyObject element, string value) => element.SetValue(LayoutKeyProperty, value);
    public static string GetLayoutKey(DependencyObject element) => (string)element.GetValue(LayoutKeyProperty);

    /// <summary>
    /// Class handlers apply to every later Window and DataGrid instance, so one call at startup
    /// covers the whole app; _hooked makes repeat calls no-ops.
    /// </summary>
    public static void EnableGlobally()
    {
        if (_hooked)
        {
            return;
        }

        _hooked = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnDataGridLoaded));
        EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.UnloadedEvent, new RoutedEventHandler(OnDataGridUnloaded));
    }

    private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid grid)
        {
            TryHookGrid(grid);
        }
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid)
        {
            return;
        }

        if (e.NewValue is true)
        {
            TryHookGrid(grid);
        }
        else
        {
            DetachGrid(grid);
        }
    }

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }

        ApplyToTree(window);
    }

    private static void OnDataGridUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }

        // Saves synchronously here because DetachGrid removes the state next, and FlushSave only
        // finds grids that have state and are still in an open window's visual tree.
        if (States.TryGetValue(grid, out var state) && grid.Columns.Count > 0)
        {
            try
            {
                // Load, modify, write so that the other grids' entries in the shared file are
                // kept.
                var layouts = LoadAllLayouts();
                layouts.Grids[state.LayoutKey] = CaptureLayout(grid);
                SaveAllLayouts(layouts);
            }
            catch
            {
                // Ignore persistence failures during unload.
            }
        }

        DetachGrid(grid);
    }

    /// <summary>
    /// Depth-first walk over all visual descendants, trying to hook each DataGrid found.
    /// </summary>
    private static void ApplyToTree(DependencyObject root)
    {
        if (root is DataGrid grid)
        {
            TryHookGrid(grid);
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            ApplyToTree(VisualTreeHelper.GetChild(root, i));
        }
    }

    private static void TryHookGrid(DataGrid grid)
    {
        if (!GetIsEnabled(grid))
        {
            return;
        }

        // A grid without columns has nothing to restore, so its Columns collection is watched and
        // hooking is retried once columns arrive.
        if (grid.Columns.Count == 0)
        {
            ColumnOwners.AddOrUpdate(grid.Columns, grid);
            // Removing before adding keeps a single subscription when both Window Loaded and
            // DataGrid Loaded reach the same grid.
            grid.Columns.CollectionChanged -= OnColumnsCollectionChanged;
            grid.Columns.CollectionChanged += OnColumnsCollectionChanged;
            return;
        }

        HookGrid(grid);
    }

    private static void OnColumnsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (sender is not System.Collections.ObjectModel.ObservableCollection<DataGridColumn> columns
            || !ColumnOwners.TryGetValue(columns, out var grid))
        {
            return;
        }

        if (!GetIsEnabled(grid))
        {
            return;
        }

        if (grid.Columns.Count == 0)
        {
            return;
        }

        // Columns made from the data are added one at a time; hook once the whole set is in.
        grid.Columns.CollectionChanged -= OnColumnsCollectionChanged;
        // Loaded priority defers the hook until pending higher-priority work is done; the
        // re-checks cover the grid being unloaded, disabled or emptied in the meantime.
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (grid.IsLoaded && GetIsEnabled(grid) && grid.Columns.Count > 0)
            {
                HookGrid(grid);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Idempotent through IsHooked. The key must be resolved before RestoreLayout uses it, and
    /// restoring before the handlers are attached keeps the restore from scheduling a save.
    /// </summary>
    private static void HookGrid(DataGrid grid)
    {
        if (!States.TryGetValue(grid, out var state))
        {
            state = new GridHookState();
            States.Add(grid, state);
        }

        if (state.IsHooked)
        {
            return;
        }

        state.LayoutKey = ResolveLayoutKey(grid);
        state.IsHooked = true;
        // Resizing is forced on so that users can produce the widths that are persisted.
        grid.CanUserResizeColumns = true;

        RestoreLayout(grid, state);

        foreach (var column in grid.Columns)
        {
            // Each column gets its own delegate, stored so DetachGrid can remove exactly that
            // delegate; columns added later get no width handler, but ColumnsChangedHandler still
            // schedules a save for them.
            EventHandler handler = (_, _) => OnColumnLayoutChanged(grid);
            DependencyPropertyDescriptor
                .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))
                .AddValueChanged(column, handler);
            state.WidthHandlers.Add((column, handler));
        }

        state.ColumnDisplayIndexChangedHandler = (_, _) => OnColumnLayoutChanged(grid);
        grid.ColumnDisplayIndexChanged += state.ColumnDisplayIndexChangedHandler;
        state.ColumnsChangedHandler = (_, _) => OnColumnLayoutChanged(grid);
        grid.Columns.CollectionChanged += state.ColumnsChangedHandler;
    }

    /// <summary>
    /// Removes every handler and the state entry, so a later HookGrid starts fresh with IsHooked
    /// false.
    /// </summary>
    private static void DetachGrid(DataGrid grid)
    {
        if (!States.TryGetValue(grid, out var state))
        {
            return;
        }

        foreach (var (column, handler) in state.WidthHandlers)
        {
            try
            {
                DependencyPropertyDescriptor
                    .FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn))
                    .RemoveValueChanged(column, handler);
            }
            catch
            {
                // Ignore stale column references.
            }
        }

        if (state.ColumnDisplayIndexChangedHandler != null)
        {
            grid.ColumnDisplayIndexChanged -= state.ColumnDisplayIndexChangedHandler;
        }

        if (state.ColumnsChangedHandler != null)
        {
            grid.Columns.CollectionChanged -= state.ColumnsChangedHandler;
        }

        grid.Columns.CollectionChanged -= OnColumnsCollectionChanged;
        States.Remove(grid);
    }

    /// <summary>
    /// IsRestoring drops the change notifications caused by RestoreLayout's own Width and
    /// DisplayIndex assignments.
    /// </summary>
    private static void OnColumnLayoutChanged(DataGrid grid)
    {
        if (!States.TryGetValue(grid, out var state) || state.IsRestoring)
        {
            return;
        }

        ScheduleSave();
    }

    /// <summary>
    /// Saved columns are applied in ascending DisplayIndex and matched to current columns by key,
    /// ignoring case; saved keys with no current column are skipped. Example: a saved index of 5
    /// with 3 current columns clamps to 2.
    /// </summary>
    private static void RestoreLayout(DataGrid grid, GridHookState state)
    {
        var layouts = LoadAllLayouts();
        if (!layouts.Grids.TryGetValue(state.LayoutKey, out var gridLayout) || gridLayout.Columns.Count == 0)
        {
            return;
        }

        state.IsRestoring = true;
        try
        {
            // Keys come from the current order, so a headerless third column gets the key "@2" and
            // matches only a saved column at the same position.
            var currentColumns = grid.Columns
                .Select((column, index) => new
                {
                    column,
                    index,
                    key = BuildColumnKey(column, index)
                })
                .ToList();

            foreach (var savedColumn in gridLayout.Columns.OrderBy(c => c.DisplayIndex))
            {
                // If two columns share a header, both saved entries match the first current
                // column, and the second current column keeps its default width.
                var match = currentColumns.FirstOrDefault(x => string.Equals(x.key, savedColumn.Key, StringComparison.OrdinalIgnoreCase));
                if (match is null)
                {
                    continue;
                }

                match.column.Width = ToLength(savedColumn.Width, savedColumn.Unit);
                match.column.DisplayIndex = ClampDisplayIndex(savedColumn.DisplayIndex, grid.Columns.Count);
            }
        }
        finally
        {
            state.IsRestoring = false;
        }
    }

    /// <summary>
    /// Debounce: each change pushes the single timer 400 ms out, so a burst of resize events leads
    /// to one save 400 ms after the last event.
    /// </summary>
    private static void ScheduleSave()
    {
        _savePending = true;
        _saveTimer ??= new System.Threading.Timer(_ => OnSaveTimerElapsed(), null, Timeout.Infinite, Timeout.Infinite);
        _saveTimer.Change(400, Timeout.Infinite);
    }

    /// <summary>
    /// The timer callback runs on a thread-pool thread, and WPF objects must be read on their
    /// dispatcher, so the flush is posted there; without an Application it runs directly.
    /// </summary>
    private static void OnSaveTimerElapsed()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            FlushSave();
            return;
        }

        dispatcher.BeginInvoke(new Action(FlushSave));
    }

    private static void FlushSave()
    {
        if (!_savePending)
        {
            return;
        }

        // Cleared before the work, so a change that arrives during the save schedules another
        // flush.
        _savePending = false;

        try
        {
            var layouts = LoadAllLayouts();
            var grids = new List<DataGrid>();
            var app = System.Windows.Application.Current;
            if (app?.MainWindow is not null)
            {
                CollectGrids(app.MainWindow, grids);
            }

            if (app is not null)
            {
                foreach (Window window in app.Windows)
                {
                    if (window is not null)
                    {
                        CollectGrids(window, grids);
                    }
                }
            }

            // MainWindow normally also appears in app.Windows, so duplicates are removed here.
            var unique = grids.Distinct();
            foreach (var grid in unique)
            {
                if (!States.TryGetValue(grid, out var state) || state.IsRestoring)
                {
                    continue;
                }

                if (!GetIsEnabled(grid) || grid.Columns.Count == 0)
                {
                    continue;
                }

                // Grids not found in any open window keep whatever entry the file already holds,
                // because the whole loaded dictionary is written back.
                layouts.Grids[state.LayoutKey] = CaptureLayout(grid);
            }

            SaveAllLayouts(layouts);
        }
        catch
        {
            // Ignore save failures.
        }
    }

    private static void CollectGrids(DependencyObject root, ICollection<DataGrid> results)
    {
        // Only grids with hook state are collected; other grids are still searched for hooked
        // descendants.
        if (root is DataGrid dataGrid && States.TryGetValue(dataGrid, out _))
        {
            results.Add(dataGrid);
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            CollectGrids(VisualTreeHelper.GetChild(root, i), results);
        }
    }

    /// <summary>
    /// Star widths keep their star factor, and absolute widths keep their pixel value. Any other
    /// mode, such as Auto, is stored as its rendered ActualWidth in pixels. Example: "2*" becomes
    /// Width 2 with Unit Star, and an Auto column rendered at 137 px becomes 137 with Unit Pixel.
    /// </summary>
    private static GridLayout CaptureLayout(DataGrid grid)
    {
        var columns = grid.Columns
            .Select((column, index) => new ColumnLayout
            {
                Key = BuildColumnKey(column, index),
                Width = column.Width.IsAbsolute || column.Width.IsStar ? column.Width.Value : column.ActualWidth,
                Unit = column.Width.IsStar ? nameof(DataGridLengthUnitType.Star) : nameof(DataGridLengthUnitType.Pixel),
                DisplayIndex = column.DisplayIndex
            })
            .OrderBy(c => c.DisplayIndex)
            .ToList();

        return new GridLayout
        {
            Columns = columns
        };
    }

    /// <summary>
    /// An explicit key is trimmed and used as is. Otherwise the key is "windowType/name", or
    /// "windowType/GridN" when the grid is unnamed. For example, the second unnamed DataGrid under
    /// one parent gets "…/Grid1". Outside a window, the grid's own type name replaces the window
    /// type.
    /// </summary>
    private static string ResolveLayoutKey(DataGrid grid)
    {
        var layoutKey = GetLayoutKey(grid);
        if (!string.IsNullOrWhiteSpace(layoutKey))
        {
            return layoutKey.Trim();
        }

        var windowType = Window.GetWindow(grid)?.GetType().FullName
            ?? grid.GetType().FullName
            ?? "UnknownWindow";
        var gridName = string.IsNullOrWhiteSpace(grid.Name) ? $"Grid{GetGridSiblingIndex(grid)}" : grid.Name;
        return $"{windowType}/{gridName}";
    }

    /// <summary>
    /// Counts only the DataGrid siblings that come before this grid under the same visual parent,
    /// and returns 0 when there is no parent.
    /// </summary>
    private static int GetGridSiblingIndex(DataGrid grid)
    {
        var parent = VisualTreeHelper.GetParent(grid);
        if (parent is null)
        {
            return 0;
        }

        var index = 0;
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (ReferenceEquals(child, grid))
            {
                break;
            }

            if (child is DataGrid)
            {
                index++;
            }
        }

        return index;
    }

    private static string BuildColumnKey(DataGridColumn column, int fallbackIndex)
    {
        // A non-string header contributes its ToString text, trimmed.
        var header = column.Header?.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(header))
        {
            return header;
        }

        return $"@{fallbackIndex}";
    }

    /// <summary>
    /// Any unit other than Star, including null, is treated as pixels. A non-positive saved width
    /// falls back to 1 star or 80 px.
    /// </summary>
    private static DataGridLength ToLength(double width, string? unit)
    {
        if (string.Equals(unit, nameof(DataGridLengthUnitType.Star), StringComparison.OrdinalIgnoreCase))
        {
            return new DataGridLength(width > 0 ? width : 1, DataGridLengthUnitType.Star);
        }

        return new DataGridLength(width > 0 ? width : 80, DataGridLengthUnitType.Pixel);
    }

    /// <summary>
    /// Keeps a restored DisplayIndex within 0 to columnCount-1, since a saved layout may come from
    /// a grid that had more columns.
    /// </summary>
    private static int ClampDisplayIndex(int displayIndex, int columnCount)
    {
        if (columnCount <= 0)
        {
            return 0;
        }

        return Math.Clamp(displayIndex, 0, columnCount - 1);
    }

    /// <summary>
    /// One file per user under LocalApplicationData, shared by every persisted grid.
    /// </summary>
    private static string LayoutFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RetailERP",
            "ui-grid-columns.json");

    /// <summary>
    /// A missing, unreadable or unparsable file yields an empty layout, so a corrupt file is
    /// overwritten by the next save.
    /// </summary>
    private static LayoutFile LoadAllLayouts()
    {
        try
        {
            var filePath = LayoutFilePath;
            if (!File.Exists(filePath))
            {
                return new LayoutFile();
            }

            lock (FileLock)
            {
                var json = File.ReadAllText(filePath);
                return JsonSerializer.Deserialize<LayoutFile>(json) ?? new LayoutFile();
            }
        }
        catch
        {
            return new LayoutFile();
        }
    }

    private static void SaveAllLayouts(LayoutFile layouts)
    {
        try
        {
            var filePath = LayoutFilePath;
            var folder = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Serialization happens outside the lock, so the lock covers only the file write.
            var json = JsonSerializer.Serialize(layouts, new JsonSerializerOptions { WriteIndented = true });
            lock (FileLock)
            {
                File.WriteAllText(filePath, json);
            }
        }
        catch
        {
            // Ignore persistence failures.
        }
    }

    private sealed class GridHookState
    {
        public string LayoutKey { get; set; } = string.Empty;
        /// <summary>
        /// Set by HookGrid and never cleared; DetachGrid discards the whole state instead.
        /// </summary>
        public bool IsHooked;
        /// <summary>
        /// True only while RestoreLayout runs; it suppresses saves both in OnColumnLayoutChanged
        /// and in FlushSave.
        /// </summary>
        public bool IsRestoring;
        public readonly List<(DataGridColumn Column, EventHandler Handler)> WidthHandlers = [];
        public EventHandler<DataGridColumnEventArgs>? ColumnDisplayIndexChangedHandler;
        public System.Collections.Specialized.NotifyCollectionChangedEventHandler? ColumnsChangedHandler;
    }

    private sealed class LayoutFile
    {
        /// <summary>
        /// Written as 1 and not checked on load.
        /// </summary>
        public int Version { get; set; } = 1;
        /// <summary>
        /// Keys are layout keys, compared case-sensitively, unlike column keys.
        /// </summary>
        public Dictionary<string, GridLayout> Grids { get; set; } = new(StringComparer.Ordinal);
    }

    private sealed class GridLayout
    {
        public List<ColumnLayout> Columns { get; set; } = [];
    }

    private sealed class ColumnLayout
    {
        public string Key { get; set; } = string.Empty;
        public double Width { get; set; }
        /// <summary>
        /// Holds the DataGridLengthUnitType name as text, "Pixel" or "Star", which ToLength reads
        /// back.
        /// </summary>
        public string Unit { get; set; } = nameof(DataGridLengthUnitType.Pixel);
        public int DisplayIndex { get; set; }
    }
}
