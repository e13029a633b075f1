/*
 * Lets the user pick one company from a non-empty list in a modal dialog and reports the choice
 * through SelectedCompanyId and SelectedDisplayName. The constructor turns each company into a
 * CompanyOption labelled by FormatLabel and binds the options to the list, and Window_Loaded
 * preselects the first one. Enter, double-click and the Continue button all go through
 * ConfirmSelection, which fills both results and sets DialogResult to true. Cancel sets
 * DialogResult to false and leaves SelectedCompanyId null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Security;

public partial class CompanySelectWindow : Window
{
    private readonly IReadOnlyList<CompanyOption> _companies;

    public CompanySelectWindow(
        IReadOnlyList<CompanyEntity> companies,
        IReadOnlyDictionary<Guid, string>? settingsTradingNames = null)
    {
        // An empty list is rejected, so Window_Loaded always has a first item to preselect.
        if (companies is null || companies.Count == 0)
            throw new ArgumentException("At least one company is required.", nameof(companies));

        // ToList builds the options once, so each label is computed a single time and the list box
        // binds to a fixed list.
        _companies = companies
            .Select(c => new CompanyOption(c.Id, FormatLabel(c, settingsTradingNames)))
            .ToList();

        InitializeComponent();
        CompanyListBox.ItemsSource = _companies;
        HintTextBlock.Text =
            "Choose which company to work in. Your existing data is in the first company " +
            "(for example MELRORIA). COMPANY 2 starts empty for VAT/non-VAT testing.";
    }

    public Guid? SelectedCompanyId { get; private set; }
    public string SelectedDisplayName { get; private set; } = string.Empty;

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // With the first company preselected, pressing Enter straight away confirms it.
        CompanyListBox.SelectedIndex = 0;
        CompanyListBox.Focus();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // The Enter key is marked handled before the dialog confirms, so no other handler
            // processes it.
            e.Handled = true;
            ConfirmSelection();
        }
    }

    private void CompanyListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) =>
        ConfirmSelection();

    private void ContinueButton_Click(object sender, RoutedEventArgs e) =>
        ConfirmSelection();

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ConfirmSelection()
    {
        // If nothing is selected, a message is shown and the window stays open with the results
        // unchanged.
        if (CompanyListBox.SelectedItem is not CompanyOption selected)
        {
            MessageBox.Show("Please select a company.", "Silica Accounts Lite",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SelectedCompanyId = selected.Id;
        SelectedDisplayName = selected.DisplayLabel;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// A non-blank settings name wins and is returned trimmed. Otherwise a trading name that
    /// differs from the legal name, ignoring case, is shown as "Acme (Acme Ltd)". A trading name of
    /// "acme" with a legal name of "ACME" gives just "acme", and a blank trading name falls back to
    /// the legal name, which may be empty.
    /// </summary>
    private static string FormatLabel(
        CompanyEntity company,
        IReadOnlyDictionary<Guid, string>? settingsTradingNames)
    {
        if (settingsTradingNames is not null
            && settingsTradingNames.TryGetValue(company.Id, out var settingsName)
            && !string.IsNullOrWhiteSpace(settingsName))
        {
            return settingsName.Trim();
        }

        var trading = (company.TradingName ?? string.Empty).Trim();
        var legal = (company.Name ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(trading) && !string.Equals(trading, legal, StringComparison.OrdinalIgnoreCase))
            return $"{trading} ({legal})";

        return string.IsNullOrWhiteSpace(trading) ? legal : trading;
    }

    public sealed record CompanyOption(Guid Id, string DisplayLabel);
}
