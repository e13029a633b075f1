/*
 * Searches serial numbers when the window loads and whenever Search is clicked, then shows the
 * movement timeline of the serial selected in the results grid. Each operation resolves its use
 * case from a fresh service scope, and failures are reported in a message box. While a search
 * runs, the whole window is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Dtos.SerialNumbers;
using RetailERP.Application.UseCases.SerialNumbers;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Presentation.BackOffice.Views.SerialNumbers;

/// <summary>
/// Standalone serial number history / enquiry window.
/// Search by serial number and/or product SKU, optionally filter by lifecycle
/// status. Select a serial to view its full movement timeline.
/// </summary>
public partial class SerialEnquiryWindow : Window
{
    public SerialEnquiryWindow()
    {
        InitializeComponent();
        HelpContextHelper.Attach(this, "serial-tracking");
        Loaded += async (_, _) => await SearchAsync();
    }

    private async void BtnSearch_Click(object sender, RoutedEventArgs e)
        => await SearchAsync();

    private async void DgSerials_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => await LoadMovementsAsync();

    private async Task SearchAsync()
    {
        try
        {
            BtnDisable();
            TxtStatus.Text = "Searching...";

            // Choosing "(Any)", or having no ComboBoxItem selected, means no status filter; any
            // other item's text is passed through as the status.
            string? status = CmbStatus.SelectedItem is ComboBoxItem item
                             && item.Content?.ToString() != "(Any)"
                ? item.Content?.ToString()
                : null;

            using var scope = App.Services.CreateScope();
            var search = scope.ServiceProvider.GetRequiredService<SearchSerialNumbers>();

            // Serial and SKU text go through unchanged, even when empty; the last two arguments
            // are always 0 and 200.
            var results = await search.ExecuteAsync(
                TxtSerial.Text,
                TxtSku.Text,
                status,
                0,
                200);

            DgSerials.ItemsSource = results;
            // A new result set clears the timeline, because the earlier selection no longer
            // belongs to what is shown.
            DgMovements.ItemsSource = null;
            TxtStatus.Text = $"{results.Count} serial number(s) found.";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Search failed.";
            MessageBox.Show(this, ex.Message, "Serial Enquiry",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs after failures as well, so the window never stays disabled.
            BtnEnable();
        }
    }

    private async Task LoadMovementsAsync()
    {
        // Also reached when the selection clears, for example after the grid gets new results; in
        // that case it only empties the timeline.
        if (DgSerials.SelectedItem is not SerialNumberDto selected)
        {
            DgMovements.ItemsSource = null;
            return;
        }

        try
        {
            using var scope = App.Services.CreateScope();
            var movements = scope.ServiceProvider
                .GetRequiredService<GetSerialMovements>();

            var timeline = await movements.ExecuteAsync(selected.Id);
            DgMovements.ItemsSource = timeline;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Serial Enquiry",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Disables the whole window, not only the buttons, so no second search or selection can start
    /// while one is running.
    /// </summary>
    private void BtnDisable() => IsEnabled = false;

    private void BtnEnable() => IsEnabled = true;
}
