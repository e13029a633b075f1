/*
 * Shows the fixed asset register in a grid and offers actions to add, edit, dispose, run
 * depreciation and export to PDF. The constructor checks the view permission; if it is denied the
 * window closes itself once loaded, and otherwise the grid is bound to _rows and LoadAsync runs on
 * Loaded. LoadAsync fetches DTOs into _assets and rebuilds _rows as preformatted text rows. Edit
 * and export read _assets, while the checks on the selection read the grid's AssetRow. Each action
 * rechecks its own permission and resolves its dialog from a fresh DI scope, which is disposed
 * when the dialog closes. The register reloads after a successful close, or after any close for
 * depreciation.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.FixedAssets;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Application.Security;

namespace RetailERP.Presentation.BackOffice.Views.FixedAssets;

public partial class FixedAssetsWindow : Window
{
    private readonly GetFixedAssetRegister _getRegister;
    /// <summary>
    /// This is the collection bound to the grid. It is cleared and refilled in place, so the
    /// binding set in the constructor stays attached across reloads.
    /// </summary>
    private readonly ObservableCollection<AssetRow> _rows = new();
    /// <summary>
    /// Holds the last fetched DTOs in the order the service returned them. It starts empty so that
    /// Count checks and Id lookups work before the first load.
    /// </summary>
    private IReadOnlyList<FixedAssetDto> _assets = Array.Empty<FixedAssetDto>();

    public FixedAssetsWindow(GetFixedAssetRegister getRegister)
    {
        _getRegister = getRegister ?? throw new ArgumentNullException(nameof(getRegister));
        InitializeComponent();
        if (!EnsurePermission("fixed_assets.view_register"))
        {
            // Closing is deferred to the Loaded event rather than done in the constructor. The
            // grid stays unbound and no load is started.
            Loaded += (_, _) => Close();
            return;
        }
        GridAssets.ItemsSource = _rows;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Resolves PermissionEvaluator from a short-lived scope and asks it about the current session.
    /// Any exception from resolving or evaluating is swallowed and treated as a denial, so every
    /// false result shows the same warning first.
    /// </summary>
    private bool EnsurePermission(string permissionKey)
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var evaluator = scope.ServiceProvider.GetRequiredService<PermissionEvaluator>();
            if (evaluator.Can(CurrentUserSession.Current, permissionKey))
                return true;
        }
        catch { }
        MessageBox.Show(this, "You do not have permission to access Fixed Assets.", "Fixed Assets",
            MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private async Task LoadAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following lines need
            // because they touch _rows and TxtSummary. _assets is replaced only when the fetch
            // succeeds.
            _assets = await _getRegister.ExecuteAsync().ConfigureAwait(true);
            _rows.Clear();
            // Only the grid rows are sorted; _assets keeps the service order, and that is the
            // order the PDF export receives.
            foreach (var a in _assets.OrderBy(x => x.AssetNumber))
            {
                _rows.Add(new AssetRow
                {
                    Id = a.Id,
                    AssetNumber = a.AssetNumber,
                    Description = a.Description,
                    CategoryText = FixedAssetCategoryDefaults.Describe(a.Category),
                    Location = a.Location,
                    AcquiredText = a.AcquisitionDateUtc.ToString("yyyy-MM-dd"),
                    CostText = a.AcquisitionCost.ToString("N2", CultureInfo.InvariantCulture),
                    AccumDepText = a.TotalAccumulatedDepreciation.ToString("N2", CultureInfo.InvariantCulture),
                    NetBookValueText = a.NetBookValue.ToString("N2", CultureInfo.InvariantCulture),
                    StatusText = a.Status.ToString(),
                    AssetAccountCode = a.AssetAccountCode,
                    Status = a.Status
                });
            }

            // Counts every fetched asset, disposed ones included. For example, three assets with
            // NBV 100, 250.5 and 0 give "3 assets — total NBV R 350.50". Unlike the grid amounts,
            // this figure uses the current culture.
            var totalNbv = _assets.Sum(x => x.NetBookValue);
            TxtSummary.Text = $"{_assets.Count} assets — total NBV R {totalNbv:N2}";
        }
        catch (Exception ex)
        {
            // When the fetch fails, the earlier rows and summary remain, because nothing is
            // cleared before the await returns.
            MessageBox.Show(this, ex.Message, "Fixed Assets", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private AssetRow? SelectedRow => GridAssets.SelectedItem as AssetRow;

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Opens the child through the shared host when one exists; otherwise it is shown modally and
    /// owned by this window. onClosed is attached before opening, so it fires on either path.
    /// </summary>
    private void OpenChildWindow(System.Windows.Window window, Action? onClosed = null)
    {
        if (onClosed is not null)
            window.Closed += (_, _) => onClosed();

        var host = BackOfficeWindowHost.Current;
        if (host is not null)
            host.Open(window);
        else
        {
            window.Owner = this;
            window.ShowDialog();
        }
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePermission("fixed_assets.register_asset"))
            return;

        // This scope is not a using block: it must live as long as the dialog, and the Closed
        // handler disposes it.
        var scope = App.Services.CreateScope();
        var dlg = scope.ServiceProvider.GetRequiredService<FixedAssetEditDialog>();
        dlg.Closed += (_, _) => scope.Dispose();
        OpenChildWindow(dlg, () =>
        {
            // Reloads only when the dialog reports success. The task is discarded because
            // LoadAsync shows its own errors.
            if (DialogCloseHelper.GetCloseSuccess(dlg) == true)
                _ = LoadAsync();
        });
    }

    private async void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePermission("fixed_assets.register_asset"))
            return;

        var selected = SelectedRow;
        if (selected is null)
        {
            MessageBox.Show(this, "Select an asset to edit.", "Edit Asset", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Status comes from the row snapshot, so it reflects the state at the last load.
        if (selected.Status == FixedAssetStatus.Disposed)
        {
            MessageBox.Show(this, "Disposed assets cannot be edited.", "Edit Asset", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The row holds only display text, so the full DTO is found by Id in _assets. If it is
        // missing, the register is reloaded once and the lookup retried.
        var dto = _assets.FirstOrDefault(x => x.Id == selected.Id);
        if (dto is null)
        {
            await LoadAsync();
            dto = _assets.FirstOrDefault(x => x.Id == selected.Id);
        }

        if (dto is null)
        {
            MessageBox.Show(this, "Could not load the selected asset.", "Edit Asset", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var scope = App.Services.CreateScope();
        var dlg = scope.ServiceProvider.GetRequiredService<FixedAssetEditDialog>();
        dlg.LoadForEdit(dto);
        dlg.Closed += (_, _) => scope.Dispose();
        OpenChildWindow(dlg, () =>
        {
            if (DialogCloseHelper.GetCloseSuccess(dlg) == true)
                _ = LoadAsync();
        });
    }

    private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // Checks the cached _assets rather than the grid; the export receives every fetched asset.
        if (_assets.Count == 0)
        {
            MessageBox.Show(this, "No assets to export.", "Export PDF", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            FixedAssetRegisterPdfExporter.ExportWithDialog(_assets, this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export PDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnDepreciation_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePermission("fixed_assets.post_depreciation"))
            return;

        var scope = App.Services.CreateScope();
        var dlg = scope.ServiceProvider.GetRequiredService<DepreciationRunWindow>();
        // No success flag is checked here, so the register reloads on any close of the
        // depreciation window.
        dlg.Closed += (_, _) =>
        {
            scope.Dispose();
            _ = LoadAsync();
        };
        OpenChildWindow(dlg);
    }

    private void BtnDispose_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsurePermission("fixed_assets.dispose_asset"))
            return;

        var row = SelectedRow;
        if (row is null)
        {
            MessageBox.Show(this, "Select an asset to dispose.", "Dispose Asset", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (row.Status == FixedAssetStatus.Disposed)
        {
            MessageBox.Show(this, "This asset has already been disposed.", "Dispose Asset", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var scope = App.Services.CreateScope();
        var dlg = scope.ServiceProvider.GetRequiredService<DisposeFixedAssetDialog>();
        // The dispose dialog receives only the Id, number and description from the selected row.
        dlg.SetAsset(row.Id, row.AssetNumber, row.Description);
        dlg.Closed += (_, _) => scope.Dispose();
        OpenChildWindow(dlg, () =>
        {
            if (DialogCloseHelper.GetCloseSuccess(dlg) == true)
                _ = LoadAsync();
        });
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A display row for the grid. Amounts and the date are preformatted strings, while Id and
    /// Status stay typed for the lookups and the disposed checks.
    /// </summary>
    private sealed class AssetRow
    {
        public Guid Id { get; init; }
        public string AssetNumber { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string CategoryText { get; init; } = string.Empty;
        public string? Location { get; init; }
        public string AcquiredText { get; init; } = string.Empty;
        public string CostText { get; init; } = string.Empty;
        public string AccumDepText { get; init; } = string.Empty;
        public string NetBookValueText { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
        public string AssetAccountCode { get; init; } = string.Empty;
        public FixedAssetStatus Status { get; init; }
    }
}
