/*
 * A WPF dialog that previews a month's fixed-asset depreciation through the injected use case and
 * then posts it. Preview fills an observable collection bound to the grid and records which period
 * it covers. Post is refused unless a non-empty preview exists for the same calendar month as the
 * date now picked. It then asks for confirmation, runs the same request and closes the dialog as
 * successful.
 */
using System.Windows;
using RetailERP.Application.UseCases.FixedAssets;

namespace RetailERP.Presentation.BackOffice.Views.FixedAssets;

public partial class DepreciationRunWindow : Window
{
    private readonly RunFixedAssetDepreciation _runDepreciation;
    private readonly System.Collections.ObjectModel.ObservableCollection<PreviewRow> _preview = new();
    /// <summary>
    /// Null until a preview finishes filling the grid. Post compares it by year and month only.
    /// </summary>
    private DateTime? _previewedPeriod;

    public DepreciationRunWindow(RunFixedAssetDepreciation runDepreciation)
    {
        _runDepreciation = runDepreciation ?? throw new ArgumentNullException(nameof(runDepreciation));
        InitializeComponent();
        DpPeriod.SelectedDate = DateTime.Today;
        GridPreview.ItemsSource = _preview;
    }

    /// <summary>
    /// Uses the picked date or today, drops the time and relabels it as UTC without shifting the
    /// clock value, so 15 March local becomes 15 March 00:00 UTC. The user name is null when there
    /// is no session.
    /// </summary>
    private Application.Dtos.FixedAssets.RunFixedAssetDepreciationRequest BuildRequest()
    {
        var period = DpPeriod.SelectedDate ?? DateTime.Today;
        return new Application.Dtos.FixedAssets.RunFixedAssetDepreciationRequest(
            DateTime.SpecifyKind(period.Date, DateTimeKind.Utc),
            BackOffice.Security.CurrentUserSession.Current?.UserName);
    }

    private async void BtnPreview_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Read before the await, like the request, so the recorded period matches what was
            // previewed.
            var period = (DpPeriod.SelectedDate ?? DateTime.Today).Date;
            var lines = await _runDepreciation.PreviewAsync(BuildRequest());
            // Cleared before rebuilding and set again only after every row is added. If the fill
            // throws, Post stays blocked.
            _previewedPeriod = null;
            _preview.Clear();
            foreach (var line in lines)
            {
                // Amounts use the invariant culture with two decimals, so 1234.5 shows as
                // "1,234.50".
                _preview.Add(new PreviewRow
                {
                    AssetNumber = line.AssetNumber,
                    Description = line.Description,
                    AmountText = line.Amount.ToString("N2", System.Globalization.CultureInfo.InvariantCulture),
                    Reason = line.Reason
                });
            }

            _previewedPeriod = period;
            var total = lines.Sum(x => x.Amount);
            // An empty result also leaves Post blocked, because the preview count is zero.
            TxtStatus.Text = lines.Count == 0
                ? "No depreciation due for this period."
                : $"{lines.Count} assets — total R {total:N2}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Depreciation Preview", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnPost_Click(object? sender, RoutedEventArgs e)
    {
        // The run posts a whole month, so another day of the previewed month posts the previewed lines.
        if (_preview.Count == 0 || _previewedPeriod?.ToString("yyyy-MM") != (DpPeriod.SelectedDate ?? DateTime.Today).ToString("yyyy-MM"))
        {
            MessageBox.Show(this, "Preview the depreciation run first.", "Depreciation", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this,
                $"Post depreciation for {_preview.Count} asset(s)?",
                "Confirm Depreciation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var result = await _runDepreciation.ExecuteAsync(BuildRequest());
            // Only the first 20 messages are shown, which keeps the message box a manageable size.
            var msg = string.Join(Environment.NewLine, result.Messages.Take(20));
            MessageBox.Show(this,
                $"Posted R {result.TotalDepreciation:N2} for {result.LinesPosted} asset(s).\n\n{msg}",
                "Depreciation Posted",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Services.DialogCloseHelper.Close(this, success: true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Depreciation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Display-only rows for the grid, with every field preformatted as text.
    /// </summary>
    private sealed class PreviewRow
    {
        public string AssetNumber { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string AmountText { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
    }
}
