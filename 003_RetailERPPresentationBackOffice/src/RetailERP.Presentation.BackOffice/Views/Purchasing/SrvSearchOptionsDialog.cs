/*
 * Builds a modal search-options form entirely in code, with no XAML, and exposes the user's
 * choices through four read-only properties. Those choices are account type, which field to search
 * on, a positioning text and an all-words flag. The properties start at defaults that mirror the
 * controls' initial states. Only the OK handler copies the control state into them, so a cancelled
 * dialog leaves the defaults in place. Callers read the properties after the dialog reports OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public sealed class SrvSearchOptionsDialog : Window
{
    public enum AccountTypeOption { Debtor, Creditor, Ledger }
    public enum SearchOnOption { AccountName, AccountNumber }

    /// <summary>
    /// The defaults match the controls' initial states (Ledger, Account Name, empty text, all words
    /// checked), so the values after Cancel equal what the form opened with.
    /// </summary>
    public AccountTypeOption SelectedAccountType { get; private set; } = AccountTypeOption.Ledger;
    public SearchOnOption SelectedSearchOn { get; private set; }
    public string PositioningValue { get; private set; } = string.Empty;
    public bool SearchOnAllWords { get; private set; } = true;

    /// <summary>
    /// The controls are kept as fields only so the OK handler can read their state after
    /// construction.
    /// </summary>
    private readonly RadioButton _rdDebtor;
    private readonly RadioButton _rdCreditor;
    private readonly RadioButton _rdLedger;
    private readonly RadioButton _rdAccountName;
    private readonly RadioButton _rdAccountNumber;
    private readonly TextBox     _txtPositioning;
    private readonly CheckBox    _chkAllWords;

    public SrvSearchOptionsDialog()
    {
        Title                 = "Search Options";
        ResizeMode            = ResizeMode.NoResize;
        SizeToContent         = SizeToContent.WidthAndHeight;
        Width                 = 300;
        ShowInTaskbar         = false;
        Background            = System.Windows.Media.Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(12) };
        Content = root;

        // Account type
        root.Children.Add(new TextBlock
        {
            Text = "Account Type", FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        var typePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        root.Children.Add(typePanel);

        // These three radio buttons have no GroupName and share typePanel as their parent, so WPF
        // treats them as one group and at most one of Debtor, Creditor and Ledger can be checked.
        _rdDebtor   = new RadioButton { Content = "Debtor",   Margin = new Thickness(0, 0, 14, 0), IsEnabled = true };
        _rdCreditor = new RadioButton { Content = "Creditor", Margin = new Thickness(0, 0, 14, 0), IsEnabled = true };
        _rdLedger   = new RadioButton { Content = "Ledger",   IsChecked = true, IsEnabled = true };
        typePanel.Children.Add(_rdDebtor);
        typePanel.Children.Add(_rdCreditor);
        typePanel.Children.Add(_rdLedger);

        // Search on
        root.Children.Add(new TextBlock
        {
            Text = "Search on:", FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 6)
        });
        // This button and Account Number share root as their parent, so they form a group separate
        // from the account-type buttons in typePanel.
        _rdAccountName   = new RadioButton
        {
            Content = "Account Name", IsChecked = true,
            Margin  = new Thickness(0, 0, 0, 4)
        };
        _rdAccountNumber = new RadioButton
        {
            Content = "Account Number",
            Margin  = new Thickness(0, 0, 0, 12)
        };
        root.Children.Add(_rdAccountName);
        root.Children.Add(_rdAccountNumber);

        // Positioning value
        root.Children.Add(new TextBlock
        {
            Text = "Positioning Value:", Margin = new Thickness(0, 0, 0, 4)
        });
        _txtPositioning = new TextBox { Height = 26, Margin = new Thickness(0, 0, 0, 8) };
        root.Children.Add(_txtPositioning);

        // All words
        _chkAllWords = new CheckBox
        {
            Content = "Search On All Words", IsChecked = true,
            Margin  = new Thickness(0, 0, 0, 14)
        };
        root.Children.Add(_chkAllWords);

        // OK / Cancel
        var okCancel = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        root.Children.Add(okCancel);

        // IsDefault lets Enter trigger this button from anywhere in the window.
        var btnOk = new Button
        {
            Content   = "OK",
            Width     = 70, Height = 26,
            Margin    = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        btnOk.Click += (_, __) =>
        {
            // IsChecked is a nullable bool, so comparing with true treats null as unchecked.
            // Debtor is tested first, then Creditor, and anything else falls back to Ledger.
            SelectedAccountType = _rdDebtor.IsChecked   == true ? AccountTypeOption.Debtor
                                : _rdCreditor.IsChecked  == true ? AccountTypeOption.Creditor
                                : AccountTypeOption.Ledger;
            // Any state other than Account Name being checked maps to AccountNumber.
            SelectedSearchOn    = _rdAccountName.IsChecked == true
                                  ? SearchOnOption.AccountName : SearchOnOption.AccountNumber;
            // Surrounding whitespace is dropped, for example "  ABC " becomes "ABC".
            PositioningValue    = (_txtPositioning.Text ?? string.Empty).Trim();
            SearchOnAllWords    = _chkAllWords.IsChecked == true;
            DialogResult        = true;
            Close();
        };
        okCancel.Children.Add(btnOk);

        // IsCancel lets Escape activate this button.
        var btnCancel = new Button
        {
            Content  = "Cancel",
            Width    = 70, Height = 26,
            IsCancel = true
        };
        btnCancel.Click += (_, __) => { DialogResult = false; Close(); };
        okCancel.Children.Add(btnCancel);

        // Focus the positioning field on open
        Loaded += (_, __) => _txtPositioning.Focus();
    }
}
