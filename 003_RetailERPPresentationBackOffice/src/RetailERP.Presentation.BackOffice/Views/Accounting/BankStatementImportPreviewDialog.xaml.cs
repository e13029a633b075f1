/*
 * Previews a parsed bank statement CSV before it is imported. The caller supplies the first parse
 * result and a function that turns a parse result into preview rows. When re-parsing is allowed
 * and the raw CSV is available, picking another preset parses the CSV again and rebuilds the
 * preview. The summary reports duplicates, which will be skipped, and suggested journal matches.
 * The Import button is enabled only while at least one row is not a duplicate. After a true result
 * the caller reads CurrentParseResult and AutoMatchAfterImport.
 */
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public sealed class ImportPreviewRow
{
    public int SourceRowNumber { get; init; }
    public DateTime StatementDate { get; init; }
    public string Description { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string Reference { get; init; } = string.Empty;
    public bool IsDuplicate { get; init; }
    public string? SuggestedJournalReference { get; init; }
    public int? SuggestedJournalDaysDifference { get; init; }
}

public partial class BankStatementImportPreviewDialog : Window
{
    private readonly string? _csvContent;
    private readonly ParseBankStatementCsv _parser;
    private readonly Func<BankStatementCsvParseResultDto, List<ImportPreviewRow>> _buildPreviewRows;
    /// <summary>
    /// While this is true, the preset combo's selection events are ignored, so filling the combo
    /// and setting its selection in the constructor does not start a re-parse.
    /// </summary>
    private bool _initializing;

    public BankStatementCsvParseResultDto CurrentParseResult { get; private set; }
    public bool AutoMatchAfterImport => ChkAutoMatch.IsChecked == true;

    public BankStatementImportPreviewDialog(
        string? csvContentForReparse,
        ParseBankStatementCsv parser,
        BankStatementCsvParseResultDto parsed,
        string presetKey,
        Func<BankStatementCsvParseResultDto, List<ImportPreviewRow>> buildPreviewRows,
        bool allowReparse)
    {
        _csvContent = csvContentForReparse;
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _buildPreviewRows = buildPreviewRows ?? throw new ArgumentNullException(nameof(buildPreviewRows));
        CurrentParseResult = parsed ?? throw new ArgumentNullException(nameof(parsed));

        InitializeComponent();

        _initializing = true;
        // Without permission to re-parse, or without the raw CSV, the combo shows only the preset
        // that was applied and is disabled.
        if (allowReparse && _csvContent is not null)
        {
            CmbPreset.ItemsSource = BankStatementImportPresets.All
                .Select(x => new { x.Key, x.DisplayName })
                .Prepend(new { Key = BankStatementImportPresets.AutoDetectKey, DisplayName = "Auto-detect" })
                .ToList();
            CmbPreset.SelectedValue = presetKey;
            // A preset key that matches no entry leaves the combo with no selection, so
            // Auto-detect is selected instead.
            if (CmbPreset.SelectedIndex < 0)
                CmbPreset.SelectedValue = BankStatementImportPresets.AutoDetectKey;
        }
        else
        {
            CmbPreset.ItemsSource = new[] { new { Key = parsed.AppliedPresetKey, DisplayName = parsed.AppliedPresetName } };
            CmbPreset.SelectedIndex = 0;
            CmbPreset.IsEnabled = false;
        }
        _initializing = false;

        // The first preview uses the parse result passed in; no new parse is done here.
        RefreshPreview();
    }

    private void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || _csvContent is null || CmbPreset.SelectedValue is not string key)
            return;

        try
        {
            // If Execute throws, CurrentParseResult is not replaced, so the earlier preview stays
            // in place while the message is shown.
            CurrentParseResult = _parser.Execute(_csvContent, key);
            RefreshPreview();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Import Bank Statement", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshPreview()
    {
        var rows = _buildPreviewRows(CurrentParseResult);
        GridPreview.ItemsSource = rows;

        var duplicates = rows.Count(x => x.IsDuplicate);
        // Only rows that are not duplicates count as suggested, so no row is counted in both
        // figures.
        var suggested = rows.Count(x => !x.IsDuplicate && !string.IsNullOrWhiteSpace(x.SuggestedJournalReference));
        TxtSummary.Text =
            $"{CurrentParseResult.AppliedPresetName}: {rows.Count} line(s), {duplicates} duplicate(s) will be skipped, " +
            $"{suggested} with a suggested journal match.";

        TxtErrors.Text = string.Join(Environment.NewLine, CurrentParseResult.Errors);
        TxtErrors.Visibility = CurrentParseResult.Errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Parse errors do not disable the button; only the duplicate count does. For example, 10
        // rows with 10 duplicates disable it, while 10 rows with 7 duplicates enable it.
        BtnImport.IsEnabled = rows.Count > duplicates;
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
