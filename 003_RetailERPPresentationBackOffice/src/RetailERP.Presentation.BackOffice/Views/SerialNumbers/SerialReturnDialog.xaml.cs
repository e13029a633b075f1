using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.SerialNumbers;

public partial class SerialReturnDialog : Window
{
    private SerialReturnDialog() => InitializeComponent();

    public IReadOnlyDictionary<Guid, IReadOnlyList<string>>? Result { get; private set; }

    private readonly ObservableCollection<RowVm> _rows = new();

    public static async Task<SerialReturnDialog?> TryCreateAsync(
        Window? owner,
        Guid invoiceId,
        IReadOnlyList<CreditNoteSerialLine> lines)
    {
        // A line with an empty ProductId is skipped even when it is tracked.
        var tracked = lines.Where(l => l.TrackSerialNumbers && l.ProductId != Guid.Empty).ToList();
        if (tracked.Count == 0)
            return null;

        var dlg = new SerialReturnDialog { Owner = owner };
        // The scope is disposed when the method returns, after all lookups have finished.
        using var scope = App.Services.CreateScope();
        var serials = scope.ServiceProvider.GetRequiredService<ISerialNumberRepository>();

        foreach (var line in tracked)
        {
            // ConfigureAwait(true) resumes on the UI thread, where the dialog and its grid were
            // created and must be touched.
            var available = (await serials.GetSoldForInvoiceProductAsync(invoiceId, line.ProductId)
                .ConfigureAwait(true))
                .Select(s => s.SerialNumber)
                .ToList();
            // A Quantity of 3 gives rows with UnitIndex 1, 2 and 3. A Quantity of zero or less
            // adds no rows.
            for (var unit = 0; unit < line.Quantity; unit++)
            {
                var row = new RowVm
                {
                    ProductId = line.ProductId,
                    Sku = line.Sku,
                    Description = line.Description,
                    UnitIndex = unit + 1
                };
                // Each row gets its own copy of the candidates, so a pick on one row does not
                // remove that serial from the others. Duplicates are caught in BtnOk_Click
                // instead.
                foreach (var serial in available)
                    row.AvailableSerials.Add(serial);
                dlg._rows.Add(row);
            }
        }

        dlg.DgLines.ItemsSource = dlg._rows;
        return dlg;
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // Picks are grouped by product, so two tracked lines with the same ProductId share one
        // list and one duplicate check.
        var picks = new Dictionary<Guid, List<string>>();
        foreach (var row in _rows)
        {
            // Serials are trimmed and upper-cased. If two rows of the same product pick " ab1" and
            // "AB1", the second is reported as a duplicate of "AB1".
            var serial = (row.SelectedSerial ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(serial))
            {
                TxtStatus.Text = $"Select a serial for {row.Sku} (unit {row.UnitIndex}).";
                // Returning here leaves Result null and keeps the dialog open, so the user can
                // correct the row.
                return;
            }
            if (!picks.TryGetValue(row.ProductId, out var list))
            {
                list = new List<string>();
                picks[row.ProductId] = list;
            }
            if (list.Contains(serial, StringComparer.OrdinalIgnoreCase))
            {
                TxtStatus.Text = $"Duplicate serial '{serial}' on this credit note.";
                return;
            }
            list.Add(serial);
        }

        Result = picks.ToDictionary(k => k.Key, v => (IReadOnlyList<string>)v.Value);
        DialogResult = true;
        Close();
    }

    public sealed class CreditNoteSerialLine
    {
        public Guid ProductId { get; init; }
        public string Sku { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public int Quantity { get; init; }
        public bool TrackSerialNumbers { get; init; }
    }

    /// <summary>
    /// Raising PropertyChanged on SelectedSerial lets the grid binding see each pick.
    /// </summary>
    private sealed class RowVm : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public Guid ProductId { get; init; }
        public string Sku { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public int UnitIndex { get; init; }
        public ObservableCollection<string> AvailableSerials { get; } = new();

        private string? _selectedSerial;
        public string? SelectedSerial
        {
            get => _selectedSerial;
            set
            {
                _selectedSerial = value;
                Notify();
            }
        }
    }
}
