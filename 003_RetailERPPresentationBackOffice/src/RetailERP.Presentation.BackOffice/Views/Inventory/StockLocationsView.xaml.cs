/*
 * Shows a fixed list holding one default stock location without reading any data source, and fills
 * the row and active counters from it. Refresh rebuilds the same row, counters and status text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Inventory;

public partial class StockLocationsView : Window
{
    public StockLocationsView()
    {
        InitializeComponent();

        // Handlers are attached in code, and the first load runs inside the constructor.
        BtnClose.Click += BtnClose_Click;
        BtnRefresh.Click += BtnRefresh_Click;

        LoadFoundationState();
    }

    private void LoadFoundationState()
    {
        // The status combo resets to "All" on every refresh.
        CmbStatus.ItemsSource = new List<string> { "All", "Active", "Inactive" };
        CmbStatus.SelectedIndex = 0;

        var rows = new List<StockLocationRow>
        {
            new()
            {
                LocationCode = "DEF",
                LocationName = "Default Location",
                BranchName = "Main Branch",
                LocationType = "System",
                IsActiveText = "Yes",
                Notes = "Single default stock location for current inventory phase."
            }
        };

        LocationsGrid.ItemsSource = rows;
        TxtRowCount.Text = rows.Count.ToString();
        // Counts only rows whose text is exactly "Yes"; with the single row, both counters show 1.
        TxtActiveCount.Text = rows.Count(x => x.IsActiveText == "Yes").ToString();
        TxtStatus.Text = "Default stock location loaded. Multi-location expansion will come in a later controlled phase.";
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        LoadFoundationState();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Every field is display text, including the active flag.
    /// </summary>
    private sealed class StockLocationRow
    {
        public string LocationCode { get; set; } = string.Empty;
        public string LocationName { get; set; } = string.Empty;
        public string BranchName { get; set; } = string.Empty;
        public string LocationType { get; set; } = string.Empty;
        public string IsActiveText { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }
}
