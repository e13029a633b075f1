/*
 * Collects component serial numbers for each main serialized unit. The constructor adds one grid
 * row per unit for every entry in SerialComponentTypes.StandardTypes. BtnOk_Click groups the
 * non-blank component entries by normalized main serial and requires at least one component for
 * every requested unit. It then publishes Result keyed case-insensitively by main serial and
 * closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.Dtos.SerialNumbers;
using RetailERP.Application.SerialNumbers;

namespace RetailERP.Presentation.BackOffice.Views.SerialNumbers;

public partial class SerialSubComponentsDialog : Window
{
    /// <summary>
    /// The units are kept so BtnOk_Click can check that each one received at least one component.
    /// </summary>
    private readonly IReadOnlyList<UnitRequest> _units;
    private readonly System.Collections.ObjectModel.ObservableCollection<RowVm> _rows = new();

    public SerialSubComponentsDialog(IReadOnlyList<UnitRequest> units)
    {
        _units = units;
        InitializeComponent();
        // Two units give two full sets of rows, one row per standard component type for each unit.
        foreach (var unit in units)
        {
            foreach (var type in SerialComponentTypes.StandardTypes)
                _rows.Add(new RowVm { Sku = unit.Sku, MainSerial = unit.MainSerial, ComponentType = type });
        }

        DgComponents.ItemsSource = _rows;
    }

    public IReadOnlyDictionary<string, IReadOnlyList<SerialComponentCapture>>? Result { get; private set; }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var grouped = new Dictionary<string, List<SerialComponentCapture>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _rows)
        {
            var main = (row.MainSerial ?? string.Empty).Trim().ToUpperInvariant();
            var comp = (row.ComponentSerial ?? string.Empty).Trim().ToUpperInvariant();
            // Blank component cells are skipped, so a unit needs only some of its component types
            // filled in.
            if (string.IsNullOrWhiteSpace(comp))
                continue;
            // Units whose main serials match after trimming and upper-casing share one list of
            // components.
            if (!grouped.TryGetValue(main, out var list))
            {
                list = new List<SerialComponentCapture>();
                grouped[main] = list;
            }

            list.Add(new SerialComponentCapture(row.ComponentType, comp));
        }

        // This check runs after grouping, so a unit whose rows are all blank fails here, and
        // Result stays null with the dialog open.
        foreach (var unit in _units)
        {
            // The main serial is normalized the same way as the row keys, so " sn1" finds the
            // group stored as "SN1".
            var main = unit.MainSerial.Trim().ToUpperInvariant();
            if (!grouped.TryGetValue(main, out var comps) || comps.Count == 0)
            {
                TxtStatus.Text = $"Enter at least one component serial for main unit {main}.";
                return;
            }
        }

        // The copy keeps the case-insensitive comparer, so callers can look up a main serial in
        // any letter case.
        Result = grouped.ToDictionary(
            k => k.Key,
            v => (IReadOnlyList<SerialComponentCapture>)v.Value,
            StringComparer.OrdinalIgnoreCase);
        DialogResult = true;
        Close();
    }

    public sealed record UnitRequest(string Sku, string MainSerial);

    private sealed class RowVm : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public string Sku { get; init; } = string.Empty;
        public string MainSerial { get; init; } = string.Empty;
        public string ComponentType { get; init; } = string.Empty;

        private string _componentSerial = string.Empty;
        public string ComponentSerial
        {
            get => _componentSerial;
            set
            {
                // A null from the binding becomes empty, which BtnOk_Click then treats as a blank
                // cell and skips.
                _componentSerial = value ?? string.Empty;
                Notify();
            }
        }
    }
}
