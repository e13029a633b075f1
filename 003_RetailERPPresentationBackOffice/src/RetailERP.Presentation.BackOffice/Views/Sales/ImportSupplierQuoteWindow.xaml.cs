/*
 * A WPF dialog that lets the user pick a supplier quote spreadsheet or CSV file, parses it off the
 * UI thread and maps each line against products using a default markup. The results appear in a
 * grid of row view models where the user ticks the lines to keep. Confirming turns the ticked rows
 * back into mapped quote lines, stores them in ResultLines and sets DialogResult to true. The
 * grid's single observable collection is cleared at the start of every load, so a rejected or
 * failed load leaves nothing importable. ResultLines stays an empty array unless Import succeeds,
 * so callers read it only after ShowDialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Presentation.BackOffice.Views.Sales
{
    public partial class ImportSupplierQuoteWindow : Window
    {
        /// <summary>
        /// Grid source rebuilt on every load; only rows whose Include is ticked reach ResultLines.
        /// </summary>
        private readonly ObservableCollection<LineVm> _lines = new();
        public IReadOnlyList<SupplierQuoteImportService.MappedQuoteLine> ResultLines { get; private set; } = Array.Empty<SupplierQuoteImportService.MappedQuoteLine>();

        public ImportSupplierQuoteWindow()
        {
            InitializeComponent();
            HelpContextHelper.Attach(this, "import-supplier-quote");
            // Binding once is enough because the collection raises change notifications as
            // LoadFileAsync clears and refills it.
            DgLines.ItemsSource = _lines;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select supplier quote export",
                Filter = "Supplier quote (*.xlsx;*.csv)|*.xlsx;*.csv;*.xlsm;*.txt|Excel (*.xlsx)|*.xlsx;*.xlsm|CSV (*.csv)|*.csv;*.txt|All files (*.*)|*.*",
                CheckFileExists = true
            };

            // ShowDialog returns a nullable bool, and only an explicit true updates the path box,
            // so cancelling keeps any previously entered path.
            if (dlg.ShowDialog(this) == true)
                TxtFilePath.Text = dlg.FileName;
        }

        /// <summary>
        /// Errors inside the load's try block are shown in a message box, so they do not escape
        /// this async void handler.
        /// </summary>
        private async void BtnLoadFile_Click(object sender, RoutedEventArgs e)
        {
            await LoadFileAsync();
        }

        private async Task LoadFileAsync()
        {
            var path = (TxtFilePath.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(path))
            {
                MessageBox.Show(this, "Choose an Excel or CSV file first.", "Import Supplier Quote", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The user's culture is tried first, and the invariant culture only if that fails;
            // NumberStyles.Number accepts a leading sign, so negatives are rejected separately
            // below.
            if (!decimal.TryParse(TxtMarkup.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var markup) &&
                !decimal.TryParse(TxtMarkup.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out markup))
            {
                MessageBox.Show(this, "Enter a valid default markup percentage.", "Import Supplier Quote", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Zero is accepted and means no default markup.
            if (markup < 0)
            {
                MessageBox.Show(this, "Markup cannot be negative.", "Import Supplier Quote", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Import is disabled and the grid emptied before parsing, so an early return or
            // exception leaves nothing to import.
            BtnImport.IsEnabled = false;
            TxtStatus.Text = "Reading file…";
            _lines.Clear();

            try
            {
                // Parsing runs on a thread-pool thread to keep the window responsive, and the
                // await resumes on the UI thread before controls are touched.
                var parsed = await Task.Run(() => SupplierQuoteImportService.ParseFile(path));
                if (!string.IsNullOrWhiteSpace(parsed.Error))
                {
                    TxtStatus.Text = parsed.Error;
                    MessageBox.Show(this, parsed.Error, "Import Supplier Quote", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // ConfigureAwait(true) keeps the continuation on the UI thread, which the loop
                // below needs because it changes the bound collection; the mapping cannot be
                // cancelled.
                var mapped = await SupplierQuoteImportService.MapLinesAsync(parsed.Lines, markup, CancellationToken.None)
                    .ConfigureAwait(true);

                foreach (var line in mapped)
                {
                    // Skipped lines start unticked, and every other status starts ticked,
                    // including Unmatched lines, which can still be imported.
                    _lines.Add(new LineVm
                    {
                        SourceLineNumber = line.SourceLineNumber,
                        SupplierCode = line.SupplierCode,
                        Description = line.Description,
                        Quantity = line.Quantity,
                        UnitCostExVat = line.UnitCostExVat,
                        CostBaseUsed = line.CostBaseUsed,
                        Status = line.Status,
                        MatchedSku = line.MatchedSku ?? string.Empty,
                        MarkupPercentUsed = line.MarkupPercentUsed,
                        SellPriceIncl = line.SellPriceIncl,
                        Message = line.Message,
                        ProductId = line.ProductId,
                        VatApplicable = line.VatApplicable,
                        Include = line.Status != SupplierQuoteImportService.LineMapStatus.Skipped
                    });
                }

                // Statuses other than Matched and Unmatched count only toward the total; for
                // example, 10 rows with 6 matched, 3 unmatched and 1 skipped show "10 line(s) — 6
                // matched, 3 unmatched".
                var matched = _lines.Count(x => x.Status == SupplierQuoteImportService.LineMapStatus.Matched);
                var unmatched = _lines.Count(x => x.Status == SupplierQuoteImportService.LineMapStatus.Unmatched);
                TxtSummary.Text = $"{_lines.Count} line(s) — {matched} matched, {unmatched} unmatched";
                // At most the first three parse warnings are shown, separated by two spaces.
                TxtStatus.Text = parsed.Warnings.Count == 0
                    ? "Review lines, then Load into Quotation. Unmatched lines can still be included as free-text items."
                    : string.Join("  ", parsed.Warnings.Take(3));

                // This is set only after a load and is not updated when the user unticks rows, so
                // the click handler checks the selection again.
                BtnImport.IsEnabled = _lines.Any(x => x.Include);
            }
            catch (Exception ex)
            {
                // Import stays disabled from the step before the try block.
                TxtStatus.Text = "Load failed.";
                MessageBox.Show(this, ex.Message, "Import Supplier Quote", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            // The current tick state is read here, so changes the user made in the grid after
            // loading are honoured.
            var selected = _lines
                .Where(x => x.Include)
                .Select(x => x.ToMapped())
                .ToList();

            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Tick at least one line to import.", "Import Supplier Quote", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ResultLines = selected;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Row view model: the data fields are init-only copies of a mapped line, and only Include
        /// can change, raising PropertyChanged so the grid checkbox stays in sync.
        /// </summary>
        private sealed class LineVm : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }

            public int SourceLineNumber { get; init; }
            public string SupplierCode { get; init; } = string.Empty;
            public string Description { get; init; } = string.Empty;
            public decimal Quantity { get; init; }
            public decimal UnitCostExVat { get; init; }
            public decimal CostBaseUsed { get; init; }
            public SupplierQuoteImportService.LineMapStatus Status { get; init; }
            /// <summary>
            /// Holds an empty string instead of null, so the grid shows a blank cell; ToMapped
            /// turns a blank value back into null.
            /// </summary>
            public string MatchedSku { get; init; } = string.Empty;
            public string Message { get; init; } = string.Empty;
            public bool VatApplicable { get; init; } = true;
            public decimal? MarkupPercentUsed { get; init; }
            public decimal SellPriceIncl { get; init; }
            public Guid? ProductId { get; init; }

            private bool _include = true;
            public bool Include
            {
                get => _include;
                set
                {
                    _include = value;
                    Notify();
                }
            }

            /// <summary>
            /// Rebuilds a mapped line from the row, and Include carries the user's final choice.
            /// </summary>
            public SupplierQuoteImportService.MappedQuoteLine ToMapped() => new()
            {
                SourceLineNumber = SourceLineNumber,
                SupplierCode = SupplierCode,
                Description = Description,
                Quantity = Quantity,
                UnitCostExVat = UnitCostExVat,
                CostBaseUsed = CostBaseUsed,
                Status = Status,
                Message = Message,
                ProductId = ProductId,
                MatchedSku = string.IsNullOrWhiteSpace(MatchedSku) ? null : MatchedSku,
                VatApplicable = VatApplicable,
                MarkupPercentUsed = MarkupPercentUsed,
                SellPriceIncl = SellPriceIncl,
                Include = Include
            };
        }
    }
}
