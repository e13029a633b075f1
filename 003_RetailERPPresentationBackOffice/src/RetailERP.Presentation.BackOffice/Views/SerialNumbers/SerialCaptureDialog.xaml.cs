using System.Collections.ObjectModel;
using System.Windows;
using RetailERP.Application.UseCases.SerialNumbers;

namespace RetailERP.Presentation.BackOffice.Views.SerialNumbers;

/// <summary>
/// Dialog used on GRN / purchase invoice save when a tracked line requires serial numbers.
/// Generates one row per unit (qty expanded to 1).
/// </summary>
public partial class SerialCaptureDialog : Window
{
    // Dialog-local row model so the binding source exposes a settable
    // SerialNumber the editor row can write.
    private readonly ObservableCollection<RowVm> _rows = new();

    private readonly IReadOnlyList<SerialCaptureLine> _lines;

    /// <summary>
    /// Key: ProductId, Value: serial numbers in the same order as lines/units.
    /// </summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<string>> Result { get; private set; } = default!;

    /// <summary>
    /// Collected component captures, keyed by parent serial number (uppercased).
    /// Null when no tracked product in the invoice uses sub-serials.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<RetailERP.Application.Dtos.SerialNumbers.SerialComponentCapture>>?
        ComponentsBySerial { get; private set; }

    public SerialCaptureDialog(IReadOnlyList<SerialCaptureLine> lines)
    {
        _lines = lines;
        InitializeComponent();

        // Untracked lines produce no rows. A tracked line with Quantity 2 gives two rows, with
        // LineIndex 1 and 2.
        foreach (var line in lines.Where(l => l.TrackSerialNumbers))
        {
            var qty = line.Quantity;
            for (var i = 0; i < qty; i++)
            {
                _rows.Add(new RowVm
                {
                    ProductId = line.ProductId,
                    Sku = line.Sku,
                    Name = line.Name,
                    LineIndex = i + 1,
                    TrackSubSerialNumbers = line.TrackSubSerialNumbers
                });
            }
        }

        DgLines.ItemsSource = _rows;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var map = new Dictionary<Guid, List<string>>();
        foreach (var row in _rows)
        {
            var sn = (row.SerialNumber ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(sn))
            {
                TxtStatus.Text = $"Enter a serial number for {row.Sku} (unit {row.LineIndex}).";
                return;
            }

            // Keyed by ProductId, so two invoice lines for the same product merge into one list in
            // row order.
            if (!map.TryGetValue(row.ProductId, out var list))
            {
                list = new List<string>();
                map[row.ProductId] = list;
            }

            // Duplicates are checked per product only. The same serial entered under two different
            // products is accepted.
            if (list.Contains(sn, StringComparer.OrdinalIgnoreCase))
            {
                TxtStatus.Text = $"Duplicate serial '{sn}' for {row.Sku}.";
                return;
            }

            list.Add(sn);
        }

        // Collect sub-serial captures for rows that request them. Cancel keeps
        // this dialog open.
        IReadOnlyDictionary<string, IReadOnlyList<RetailERP.Application.Dtos.SerialNumbers.SerialComponentCapture>>? componentsBySerial = null;
        // Runs only after every row has passed validation, so each request carries a non-empty
        // serial. It is normalised the same way as the Result entries, so the ComponentsBySerial
        // keys match them.
        var subRows = _rows.Where(r => r.TrackSubSerialNumbers).ToList();
        if (subRows.Count > 0)
        {
            var requests = subRows.Select(r => new SerialSubComponentsDialog.UnitRequest(
                r.Sku, r.SerialNumber.Trim().ToUpperInvariant())).ToList();

            var subDialog = new SerialSubComponentsDialog(requests)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Result and ComponentsBySerial stay unset here. Pressing OK again re-validates every
            // row and opens a fresh sub-component dialog.
            if (subDialog.ShowDialog() != true || subDialog.Result == null)
                return; // user cancelled — keep this dialog open

            componentsBySerial = subDialog.Result;
        }

        Result = map.ToDictionary(
            k => k.Key,
            v => (IReadOnlyList<string>)v.Value);
        ComponentsBySerial = componentsBySerial;
        DialogResult = true;
        Close();
    }

    // View-local row: editable SerialNumber property participates in the
    // two-way DataGrid binding. Identity/display props are init-only.
    private sealed class RowVm : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public Guid ProductId { get; init; }
        public string Sku { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public int LineIndex { get; init; }
        public bool TrackSubSerialNumbers { get; init; }

        /// <summary>Always 1 — one serial per row (one row per unit).</summary>
        public int Quantity => 1;

        private string _serialNumber = string.Empty;
        public string SerialNumber
        {
            get => _serialNumber;
            // Null is stored as empty, so the Trim calls on SerialNumber never receive null.
            set { _serialNumber = value ?? string.Empty; Notify(); }
        }
    }
}
