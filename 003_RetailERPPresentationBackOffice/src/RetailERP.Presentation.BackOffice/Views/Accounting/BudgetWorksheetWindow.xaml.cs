/*
 * A WPF window for viewing and editing a yearly budget worksheet, where each account row holds
 * twelve period amounts. When the window loads, it asks for the current financial period, fills
 * the year list and loads that year's worksheet into the grid as row view models. Saving turns
 * every row into one line input per period, sends them with the name and status, then reloads the
 * worksheet. Any exception from loading or saving is shown in an error message box and not
 * rethrown.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BudgetWorksheetWindow : Window
{
    private readonly GetBudgetWorksheet _getWorksheet;
    private readonly SaveBudgetWorksheet _saveWorksheet;
    private readonly GetCurrentFinancialPeriod _getCurrentPeriod;

    /// <summary>
    /// LoadAsync replaces this collection, and BtnSave_Click reads it. If no load has succeeded
    /// yet, it is empty and Save sends no lines.
    /// </summary>
    private ObservableCollection<BudgetRowVm> _rows = new();

    public BudgetWorksheetWindow(
        GetBudgetWorksheet getWorksheet,
        SaveBudgetWorksheet saveWorksheet,
        GetCurrentFinancialPeriod getCurrentPeriod)
    {
        // These checks run before InitializeComponent, so a missing use case fails at construction
        // and never reaches a later click.
        _getWorksheet = getWorksheet ?? throw new ArgumentNullException(nameof(getWorksheet));
        _saveWorksheet = saveWorksheet ?? throw new ArgumentNullException(nameof(saveWorksheet));
        _getCurrentPeriod = getCurrentPeriod ?? throw new ArgumentNullException(nameof(getCurrentPeriod));
        InitializeComponent();
        // ConfigureAwait(true) keeps each continuation on the UI thread, which the later combo,
        // grid and message box calls need.
        Loaded += async (_, _) => await OnLoadedAsync().ConfigureAwait(true);
    }

    private async Task OnLoadedAsync()
    {
        try
        {
            var cur = await _getCurrentPeriod.ExecuteAsync().ConfigureAwait(true);
            // If no current period comes back, the calendar year is used. For year Y the loop adds
            // the four years Y-2 to Y+1, so Y is always among them.
            var year = cur?.FinancialYear ?? DateTime.Today.Year;
            for (var y = year - 2; y <= year + 1; y++)
                CmbYear.Items.Add(y);
            // The boxed int is matched to an item by value, which lets the `is int` check in
            // LoadAsync pass.
            CmbYear.SelectedItem = year;
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e) => await LoadAsync().ConfigureAwait(true);

    private async Task LoadAsync()
    {
        // Nothing happens if no year is selected, so the load does not run.
        if (CmbYear.SelectedItem is not int year) return;
        try
        {
            var ws = await _getWorksheet.ExecuteAsync(year).ConfigureAwait(true);
            TxtName.Text = ws.Name;
            // An "Active" status picks the item whose content is "Active". Any other status,
            // including one that is unknown, picks "Draft".
            CmbStatus.SelectedItem = ws.Status == "Active"
                ? CmbStatus.Items.Cast<object>().FirstOrDefault(x => (x as ComboBoxItem)?.Content?.ToString() == "Active")
                : CmbStatus.Items.Cast<object>().FirstOrDefault(x => (x as ComboBoxItem)?.Content?.ToString() == "Draft");
            // If no item's content matched, the fallback selects index 1 for Active and index 0
            // otherwise.
            if (CmbStatus.SelectedItem == null && CmbStatus.Items.Count > 0)
                CmbStatus.SelectedIndex = ws.Status == "Active" ? 1 : 0;
            // The grid gets a new collection, so edits that were not saved are dropped on reload.
            _rows = new ObservableCollection<BudgetRowVm>(ws.Rows.Select(r => BudgetRowVm.From(r)));
            BudgetGrid.ItemsSource = _rows;
            TxtSummary.Text = $"{ws.Rows.Count} P&L accounts · FY {year} · Status {ws.Status}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        if (CmbYear.SelectedItem is not int year) return;
        // If the selection is not a ComboBoxItem with content, the status sent is "Active".
        var statusItem = (CmbStatus.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Active";
        // Each row gives exactly twelve lines, so three rows send 36 inputs.
        var input = _rows.SelectMany(r => r.ToLineInputs()).ToList();
        try
        {
            await _saveWorksheet.ExecuteAsync(year, TxtName.Text ?? string.Empty, statusItem, input).ConfigureAwait(true);
            MessageBox.Show(this, "Budget saved.", "Budget", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloading shows the worksheet as stored after the save. If the save throws, the
            // reload is skipped.
            await LoadAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Budget", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Holds one account's budget row for the grid. Its period values are editable, and it exposes
    /// a computed year total.
    /// </summary>
    private sealed class BudgetRowVm : INotifyPropertyChanged
    {
        public Guid AccountId { get; init; }
        public string AccountCode { get; init; } = string.Empty;
        public string AccountName { get; init; } = string.Empty;

        private decimal _p1, _p2, _p3, _p4, _p5, _p6, _p7, _p8, _p9, _p10, _p11, _p12;
        /// <summary>
        /// Every period setter also raises a change for YearTotal, so the total column refreshes
        /// whenever one month is edited.
        /// </summary>
        public decimal P1 { get => _p1; set { _p1 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P2 { get => _p2; set { _p2 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P3 { get => _p3; set { _p3 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P4 { get => _p4; set { _p4 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P5 { get => _p5; set { _p5 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P6 { get => _p6; set { _p6 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P7 { get => _p7; set { _p7 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P8 { get => _p8; set { _p8 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P9 { get => _p9; set { _p9 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P10 { get => _p10; set { _p10 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P11 { get => _p11; set { _p11 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }
        public decimal P12 { get => _p12; set { _p12 = value; OnChanged(); OnChanged(nameof(YearTotal)); } }

        /// <summary>
        /// The total is computed on every read and never stored. For example, 100 in each period
        /// gives 1200.
        /// </summary>
        public decimal YearTotal => P1 + P2 + P3 + P4 + P5 + P6 + P7 + P8 + P9 + P10 + P11 + P12;

        public static BudgetRowVm From(GetBudgetWorksheet.Row row)
        {
            var vm = new BudgetRowVm { AccountId = row.AccountId, AccountCode = row.AccountCode, AccountName = row.AccountName };
            foreach (var c in row.Periods)
            {
                // Backing fields are written directly, so no change events fire while the row is
                // built. Period numbers outside 1–12 are ignored, a repeated number keeps the last
                // amount, and missing periods stay 0.
                switch (c.PeriodNumber)
                {
                    case 1: vm._p1 = c.Amount; break;
                    case 2: vm._p2 = c.Amount; break;
                    case 3: vm._p3 = c.Amount; break;
                    case 4: vm._p4 = c.Amount; break;
                    case 5: vm._p5 = c.Amount; break;
                    case 6: vm._p6 = c.Amount; break;
                    case 7: vm._p7 = c.Amount; break;
                    case 8: vm._p8 = c.Amount; break;
                    case 9: vm._p9 = c.Amount; break;
                    case 10: vm._p10 = c.Amount; break;
                    case 11: vm._p11 = c.Amount; break;
                    case 12: vm._p12 = c.Amount; break;
                }
            }
            return vm;
        }

        /// <summary>
        /// All twelve periods are sent, zeros included, in period order.
        /// </summary>
        public IEnumerable<SaveBudgetWorksheet.LineInput> ToLineInputs()
        {
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 1, P1);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 2, P2);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 3, P3);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 4, P4);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 5, P5);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 6, P6);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 7, P7);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 8, P8);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 9, P9);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 10, P10);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 11, P11);
            yield return new SaveBudgetWorksheet.LineInput(AccountId, 12, P12);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter raises its own
        /// change without passing a string.
        /// </summary>
        private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
