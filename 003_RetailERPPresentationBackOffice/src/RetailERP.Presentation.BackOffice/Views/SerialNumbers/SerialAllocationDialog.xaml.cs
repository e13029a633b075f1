/*
 * Builds a dialog that lists one row per unit of each serial-tracked invoice line, where each row
 * offers that product's available serial numbers. The serial repository is queried once per line.
 * TryCreateAsync returns null when no line is tracked with a non-empty product id; otherwise it
 * returns a filled dialog ready to show. On OK, every row must have a selection, and serials are
 * trimmed, uppercased and checked for duplicates across the whole invoice. Only then is Result
 * filled, keyed by invoice line id, and the dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.SerialNumbers;

/// <summary>
/// Post-invoice allocation: technician (standard user) selects an on-hand serial per unit.
/// </summary>
public partial class SerialAllocationDialog : Window
{
    /// <summary>
    /// Bound to the grid and filled in line order, then unit order, which sets the order of serials
    /// in each Result list.
    /// </summary>
    private readonly ObservableCollection<RowVm> _rows = new();

    public sealed class InvoiceSerialLine
    {
        public Guid InvoiceLineId { get; init; }
        public Guid ProductId { get; init; }
        public string Sku { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public int Quantity { get; init; }
        public bool TrackSerialNumbers { get; init; }
    }

    /// <summary>Map<InvoiceLineId, serial numbers in unit order>.</summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<string>> Result { get; private set; } = default!;

    private SerialAllocationDialog()
    {
        InitializeComponent();
    }

    public static async Task<SerialAllocationDialog?> TryCreateAsync(Window owner, IReadOnlyList<InvoiceSerialLine> lines)
    {
        // Lines without tracking or with an empty ProductId are dropped, so one tracked and one
        // untracked line yield rows for the tracked line only.
        var tracked = lines
            .Where(l => l.TrackSerialNumbers && l.ProductId != Guid.Empty)
            .ToList();
        if (tracked.Count == 0)
            return null;

        var dlg = new SerialAllocationDialog { Owner = owner };

        // The scope and its repository live until the method returns, after every lookup has been
        // awaited.
        using var scope = App.Services.CreateScope();
        var serials = scope.ServiceProvider.GetRequiredService<ISerialNumberRepository>();

        foreach (var line in tracked)
        {
            // Read-only POS allocation: available on-hand serials only (technicians cannot register
            // new serials here).
            var available = (await serials.GetAvailableForProductAsync(line.ProductId))
                .Select(s => s.SerialNumber)
                .ToList();

            // A quantity of 3 gives rows with UnitIndex 1, 2 and 3, and a quantity of zero or less
            // gives no rows for that line.
            for (var unit = 0; unit < line.Quantity; unit++)
            {
                var vm = new RowVm
                {
                    InvoiceLineId = line.InvoiceLineId,
                    ProductId = line.ProductId,
                    Sku = line.Sku,
                    Description = line.Description,
                    UnitIndex = unit + 1
                };
                // Every unit row of a line gets the same serial choices, so nothing here stops one
                // serial being picked twice; BtnOk_Click checks for that.
                foreach (var sn in available)
                    vm.AvailableSerials.Add(sn);

                dlg._rows.Add(vm);
            }
        }

        dlg.DgLines.ItemsSource = dlg._rows;
        return dlg;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var map = new Dictionary<Guid, List<string>>();
        // Shared across all lines rather than kept per line, so a serial can be used only once
        // anywhere on the invoice.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _rows)
        {
            // Normalised before the checks, so " ab1 " and "AB1" count as one serial and "AB1" is
            // what gets stored.
            var sn = (row.SelectedSerial ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(sn))
            {
                TxtStatus.Text = $"Select a serial for {row.Sku} (unit {row.UnitIndex}).";
                return;
            }

            if (!map.TryGetValue(row.InvoiceLineId, out var list))
            {
                list = new List<string>();
                map[row.InvoiceLineId] = list;
            }

            // The first empty or repeated serial stops the loop, leaving Result unset and the
            // dialog open with the message shown.
            if (!used.Add(sn))
            {
                TxtStatus.Text = $"Duplicate serial '{sn}' on this invoice.";
                return;
            }

            list.Add(sn);
        }

        Result = map.ToDictionary(
            k => k.Key,
            v => (IReadOnlyList<string>)v.Value);
        DialogResult = true;
        Close();
    }

    private sealed class RowVm : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public Guid InvoiceLineId { get; init; }
        public Guid ProductId { get; init; }
        public string Sku { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public int UnitIndex { get; init; }
        /// <summary>
        /// Always 1, because each row stands for a single unit.
        /// </summary>
        public int Quantity => 1;

        public ObservableCollection<string> AvailableSerials { get; } = new();

        private string? _selectedSerial;
        public string? SelectedSerial
        {
            get => _selectedSerial;
            // Raising PropertyChanged lets bound grid cells refresh when the selection changes.
            set { _selectedSerial = value; Notify(); }
        }
    }
}
