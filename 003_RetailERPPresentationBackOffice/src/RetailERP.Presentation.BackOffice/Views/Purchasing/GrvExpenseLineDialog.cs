/*
 * A modal WPF window, built entirely in code, that captures one non-stock GRV line: an account, a
 * description, an amount ex VAT and a VAT amount, plus optional fixed-asset details. The capital
 * checkbox drives UpdateModeUi, which swaps the account list between the two lists passed in and
 * shows the asset panel. Picking a category then refills useful life and, where a code matches,
 * the account. Editing either amount recomputes a read-only total. BtnAdd_Click validates the
 * inputs in order and only then copies them to the public properties and sets DialogResult to
 * true, so callers should read the properties after a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.FixedAssets;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

/// <summary>
/// Dialog for adding a non-stock (service/expense or fixed-asset) line
/// to a GRV. When <see cref="IsCapitalAsset"/> is true the line is
/// capitalised as a fixed asset — capture additionally includes a category
/// (which auto-fills useful life and the asset GL account via
/// <see cref="FixedAssetCategoryDefaults"/>), useful life and residual value.
/// The flag, category, life and residual value are returned to the caller.
/// </summary>
public sealed class GrvExpenseLineDialog : Window
{
    /// <summary>
    /// Held by reference, not copied. UpdateModeUi reassigns the combo's ItemsSource from these two
    /// lists each time the mode changes, and ApplyCategoryDefaults searches the asset list by code.
    /// </summary>
    private readonly List<AccountItem> _expenseAccounts;
    private readonly List<AccountItem> _assetAccounts;
    private readonly CheckBox _chkCapital;
    private readonly ComboBox _cboAccount;
    private readonly ComboBox _cboCategory;
    private readonly TextBox _txtDescription;
    private readonly TextBox _txtAmountExVat;
    private readonly TextBox _txtVatAmount;
    private readonly TextBox _txtTotal;
    private readonly TextBox _txtUsefulLife;
    private readonly TextBox _txtResidual;
    private readonly TextBlock _lblAccount;
    private readonly StackPanel _pnlCapitalFields;

    /// <summary>Account selected by the user (expense or fixed-asset GL).</summary>
    public Guid SelectedAccountId { get; private set; }

    /// <summary>Display string of the selected account (code and name).</summary>
    public string SelectedAccountDisplay { get; private set; } = string.Empty;

    /// <summary>Description entered by the user.</summary>
    public string EnteredDescription { get; private set; } = string.Empty;

    /// <summary>Amount ex VAT entered by the user.</summary>
    public decimal EnteredAmountExVat { get; private set; }

    /// <summary>VAT amount entered by the user.</summary>
    public decimal EnteredVatAmount { get; private set; }

    /// <summary>True when the user checked "Fixed asset".</summary>
    public bool IsCapitalAsset { get; private set; }

    /// <summary>Asset category chosen by the user (only meaningful when <see cref="IsCapitalAsset"/>).</summary>
    public FixedAssetCategory SelectedCategory { get; private set; } = FixedAssetCategory.Other;

    /// <summary>Useful life in months chosen by the user (only meaningful when <see cref="IsCapitalAsset"/>).</summary>
    public int UsefulLifeMonths { get; private set; } = 60;

    /// <summary>Residual value chosen by the user (only meaningful when <see cref="IsCapitalAsset"/>).</summary>
    public decimal ResidualValue { get; private set; }

    /// <summary>
    /// Both lists must be non-null: the expense list is read at once, and the asset list is used as
    /// soon as capital mode is switched on. The window opens in expense mode because the checkbox
    /// starts unchecked.
    /// </summary>
    public GrvExpenseLineDialog(
        List<AccountItem> expenseAccounts,
        List<AccountItem> assetAccounts)
    {
        _expenseAccounts = expenseAccounts;
        _assetAccounts   = assetAccounts;

        Title = "Add Non-Stock Line to GRV";
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 460;
        ShowInTaskbar = false;
        Background = Brushes.White;

        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = panel;

        panel.Children.Add(new TextBlock
        {
            Text = "Add Line to GRV",
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.DarkSlateBlue,
            Margin = new Thickness(0, 0, 0, 14),
        });

        // ── Capital asset toggle ──
        _chkCapital = new CheckBox
        {
            Content = "Capitalise as fixed asset (furniture, equipment, etc.)",
            Margin  = new Thickness(0, 0, 0, 12),
        };
        // A WPF CheckBox raises separate Checked and Unchecked events, so both are wired to one
        // handler that re-reads IsChecked.
        _chkCapital.Checked   += (_, _) => UpdateModeUi();
        _chkCapital.Unchecked += (_, _) => UpdateModeUi();
        panel.Children.Add(_chkCapital);

        // ── Account (COA) ──
        _lblAccount = MakeLabel("Expense Account (COA)");
        panel.Children.Add(_lblAccount);

        _cboAccount = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 10) };
        _cboAccount.ItemTemplate = MakeAccountTemplate();
        _cboAccount.ItemsSource = _expenseAccounts;
        // With an empty expense list nothing is selected, and pressing Add shows the "Please
        // select an account" warning.
        if (_expenseAccounts.Count > 0) _cboAccount.SelectedIndex = 0;
        panel.Children.Add(_cboAccount);

        // ── Capital-asset-only fields (category / life / residual) ──
        _pnlCapitalFields = new StackPanel { Visibility = Visibility.Collapsed };
        _pnlCapitalFields.Children.Add(MakeLabel("Asset Category"));
        _cboCategory = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 10) };
        // Adds one item per enum value, in declaration order. The Tag carries the enum value that
        // ApplyCategoryDefaults and BtnAdd_Click read back.
        foreach (FixedAssetCategory cat in Enum.GetValues(typeof(FixedAssetCategory)))
            _cboCategory.Items.Add(new ComboBoxItem
            {
                Content = FixedAssetCategoryDefaults.Describe(cat),
                Tag = cat,
            });
        _cboCategory.SelectedIndex = 0;
        // The handler is attached after the initial selection, so no defaults are applied during
        // construction. ApplyCategoryDefaults would return early anyway while the box is
        // unchecked.
        _cboCategory.SelectionChanged += (_, _) => ApplyCategoryDefaults();
        _pnlCapitalFields.Children.Add(_cboCategory);

        var lifeGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        lifeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 12-pixel gap column between two equal star columns; the residual field goes in
        // column 2.
        lifeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        lifeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var lifeColumn = new StackPanel();
        lifeColumn.Children.Add(MakeLabel("Useful Life (months)"));
        // Matches the UsefulLifeMonths default of 60, but is overwritten by the category defaults
        // once capital mode is turned on.
        _txtUsefulLife = new TextBox { Height = 30, Text = "60" };
        lifeColumn.Children.Add(_txtUsefulLife);
        Grid.SetColumn(lifeColumn, 0);
        lifeGrid.Children.Add(lifeColumn);

        var residualColumn = new StackPanel();
        residualColumn.Children.Add(MakeLabel("Residual Value"));
        _txtResidual = new TextBox { Height = 30, Text = "0" };
        residualColumn.Children.Add(_txtResidual);
        Grid.SetColumn(residualColumn, 2);
        lifeGrid.Children.Add(residualColumn);
        _pnlCapitalFields.Children.Add(lifeGrid);

        panel.Children.Add(_pnlCapitalFields);

        // ── Description ──
        panel.Children.Add(MakeLabel("Description"));
        _txtDescription = new TextBox { Height = 30, Margin = new Thickness(0, 0, 0, 10), MaxLength = 200 };
        panel.Children.Add(_txtDescription);

        // ── Amount Ex VAT ──
        panel.Children.Add(MakeLabel("Amount Ex VAT"));
        _txtAmountExVat = new TextBox { Height = 30, Margin = new Thickness(0, 0, 0, 10) };
        // Both amount boxes feed the same handler, so the total follows whichever one is edited.
        _txtAmountExVat.TextChanged += RecalcTotal;
        panel.Children.Add(_txtAmountExVat);

        // ── VAT amount ──
        panel.Children.Add(MakeLabel("VAT Amount"));
        // VAT starts at "0.00", so the total equals the amount ex VAT until VAT is typed in.
        _txtVatAmount = new TextBox { Height = 30, Margin = new Thickness(0, 0, 0, 10), Text = "0.00" };
        _txtVatAmount.TextChanged += RecalcTotal;
        panel.Children.Add(_txtVatAmount);

        // ── Read-only total ──
        panel.Children.Add(MakeLabel("Total (calculated)"));
        _txtTotal = new TextBox
        {
            Height = 30,
            Margin = new Thickness(0, 0, 0, 16),
            IsReadOnly = true,
            Background = Brushes.AliceBlue,
            Text = "0.00",
        };
        panel.Children.Add(_txtTotal);

        // ── Buttons ──
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // IsDefault lets Enter trigger Add, and IsCancel on the Cancel button lets Escape close
        // the window.
        var btnAdd = new Button { Content = "Add Line", Width = 100, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        btnAdd.Click += BtnAdd_Click;
        btnRow.Children.Add(btnAdd);
        var btnCancel = new Button { Content = "Cancel", Width = 80, Height = 30, IsCancel = true };
        btnCancel.Click += (_, _) => { DialogResult = false; Close(); };
        btnRow.Children.Add(btnCancel);
        panel.Children.Add(btnRow);

        // Focus goes to the description once the window is shown, because the account already has
        // a default selection.
        Loaded += (_, _) => _txtDescription.Focus();
    }

    /// <summary>
    /// Switching mode resets the selection to the first item of the new list, or to -1 when it is
    /// empty. Entering capital mode then applies the category defaults, which may replace that
    /// selection and overwrite a typed useful life. Switching back leaves the life and residual
    /// text unchanged.
    /// </summary>
    private void UpdateModeUi()
    {
        bool cap = _chkCapital.IsChecked == true;
        _pnlCapitalFields.Visibility = cap ? Visibility.Visible : Visibility.Collapsed;
        _lblAccount.Text = cap ? "Fixed Asset GL Account" : "Expense Account (COA)";
        _cboAccount.ItemsSource = cap ? _assetAccounts : _expenseAccounts;
        _cboAccount.SelectedIndex = _cboAccount.Items.Count > 0 ? 0 : -1;
        if (cap) ApplyCategoryDefaults();
    }

    /// <summary>
    /// Returns early when not in capital mode, when nothing is selected, or when the Tag is not a
    /// category. For a category whose default life is 36 months, the life box becomes "36". The
    /// account changes only if an asset account's code matches the default code, ignoring case;
    /// otherwise the current selection stays. Residual value is never touched.
    /// </summary>
    private void ApplyCategoryDefaults()
    {
        if (_chkCapital.IsChecked != true || _cboCategory.SelectedItem is not ComboBoxItem cbi ||
            cbi.Tag is not FixedAssetCategory cat)
            return;

        FixedAssetCategoryDefaults.CategoryDefaults defaults = FixedAssetCategoryDefaults.Get(cat);
        _txtUsefulLife.Text = defaults.DefaultUsefulLifeMonths.ToString(CultureInfo.InvariantCulture);

        var account = _assetAccounts.FirstOrDefault(x =>
            string.Equals(x.Code, defaults.AssetAccountCode, StringComparison.OrdinalIgnoreCase));
        if (account != null)
            _cboAccount.SelectedItem = account;
    }

    /// <summary>
    /// Blank or unparseable text counts as 0. For example, amount "100" and VAT "15" give "115.00".
    /// The invariant format always uses '.' as the decimal separator, whatever the user's culture.
    /// </summary>
    private void RecalcTotal(object sender, TextChangedEventArgs e)
    {
        decimal amount = ParseDecimal(_txtAmountExVat?.Text) ?? 0m;
        decimal vat    = ParseDecimal(_txtVatAmount?.Text)   ?? 0m;
        _txtTotal.Text = (amount + vat).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks run in a fixed order: account, description, a positive amount ex VAT, then the
    /// capital fields. Each failure shows a warning and returns with the window still open.
    /// </summary>
    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_cboAccount.SelectedItem is not AccountItem acc)
        {
            MessageBox.Show(this, "Please select an account.", "Add Line", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string desc = (_txtDescription.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(desc))
        {
            MessageBox.Show(this, "Please enter a description.", "Add Line", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var ex = ParseDecimal(_txtAmountExVat.Text);
        if (!ex.HasValue || ex.Value <= 0)
        {
            MessageBox.Show(this, "Please enter a valid amount ex VAT.", "Add Line", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // VAT has no range check. Blank or unparseable text becomes 0.
        var vat = ParseDecimal(_txtVatAmount.Text) ?? 0m;

        // Assigned before the capital checks, so a failed capital validation still leaves this
        // flag updated while the dialog stays open.
        IsCapitalAsset = _chkCapital.IsChecked == true;
        if (IsCapitalAsset)
        {
            if (_cboCategory.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not FixedAssetCategory cat)
            {
                MessageBox.Show(this, "Select an asset category.", "Add Line", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Parsed with the current culture and must be at least one month.
            if (!int.TryParse(_txtUsefulLife.Text, out int months) || months <= 0)
            {
                MessageBox.Show(this, "Enter a valid useful life in months.", "Add Line", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            decimal residual;
            // Tries the current culture, then the invariant one. Text that fails both, including
            // blank text, becomes 0 instead of producing an error.
            if (!decimal.TryParse(_txtResidual.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out residual) &&
                !decimal.TryParse(_txtResidual.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out residual))
                residual = 0m;
            // Compared against the amount ex VAT, not the total. With a cost of 1000, a residual
            // of 1000 is rejected and 999.99 is accepted.
            if (residual >= ex.Value)
            {
                MessageBox.Show(this, "Residual value must be less than the acquisition cost.", "Add Line",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Set only in capital mode. For expense lines these keep their defaults or values left
            // from an earlier Add.
            SelectedCategory = cat;
            UsefulLifeMonths = months;
            ResidualValue = residual;
        }

        SelectedAccountId        = acc.Id;
        SelectedAccountDisplay   = acc.Display;
        EnteredDescription       = desc;
        EnteredAmountExVat       = ex.Value;
        EnteredVatAmount         = vat;
        // Setting DialogResult throws unless the window was opened with ShowDialog, so callers
        // must show it modally.
        DialogResult             = true;
        Close();
    }

    private static TextBlock MakeLabel(string text) => new TextBlock
    {
        Text       = text,
        FontSize   = 11,
        Foreground = Brushes.DimGray,
        Margin     = new Thickness(0, 0, 0, 3),
    };

    /// <summary>
    /// FrameworkElementFactory builds a TextBlock bound to Display, so each account appears as its
    /// code and name.
    /// </summary>
    private static DataTemplate MakeAccountTemplate()
    {
        var template = new DataTemplate();
        var factory  = new FrameworkElementFactory(typeof(TextBlock));
        factory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Display"));
        template.VisualTree = factory;
        return template;
    }

    /// <summary>
    /// Returns null for blank or unparseable text; callers choose their own fallback. It tries the
    /// current culture, then the invariant one. NumberStyles.Any also accepts currency symbols,
    /// thousands separators, signs and parentheses.
    /// </summary>
    private static decimal? ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture,   out var d) ? d :
               decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : null;
    }

    /// <summary>
    /// Display is shown in the combo and returned as SelectedAccountDisplay, while Code is what the
    /// category defaults match against. Code "6100" with Name "Repairs" displays as "6100 —
    /// Repairs"; a blank code displays the name alone.
    /// </summary>
    public sealed class AccountItem
    {
        public Guid   Id   { get; init; }
        public string Code { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Display => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} — {Name}";
    }
}
