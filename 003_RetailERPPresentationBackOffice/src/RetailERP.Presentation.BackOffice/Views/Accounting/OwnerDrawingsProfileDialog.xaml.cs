/*
 * Edits one owner drawings profile. The caller sets the four public properties, and the Loaded
 * handler copies them into the text boxes. The Save handler validates the boxes, writes them back
 * to the properties and then sets DialogResult.
 */
using System.Globalization;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class OwnerDrawingsProfileDialog : Window
{
    public string OwnerLabel { get; set; } = string.Empty;
    public decimal MonthlyAmount { get; set; }
    public string DebitAccountCode { get; set; } = string.Empty;
    public string CreditAccountCode { get; set; } = string.Empty;

    public OwnerDrawingsProfileDialog()
    {
        InitializeComponent();
        // Copying waits for Loaded, so values the caller sets after construction but before
        // showing still reach the boxes.
        Loaded += (_, _) =>
        {
            TxtOwnerLabel.Text = OwnerLabel;
            TxtMonthlyAmount.Text = MonthlyAmount.ToString("N2", CultureInfo.CurrentCulture);
            TxtDebitAccountCode.Text = DebitAccountCode;
            TxtCreditAccountCode.Text = CreditAccountCode;
            TxtOwnerLabel.Focus();
        };
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var ownerLabel = (TxtOwnerLabel.Text ?? string.Empty).Trim();
        var debit = (TxtDebitAccountCode.Text ?? string.Empty).Trim();
        var credit = (TxtCreditAccountCode.Text ?? string.Empty).Trim();

        if (ownerLabel.Length == 0 || debit.Length == 0 || credit.Length == 0)
        {
            MessageBox.Show(this, "Enter the owner, debit account and credit account.", "Owner Drawings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // NumberStyles.Number with the current culture parses back the N2 text shown on load,
        // group separators included. Zero is accepted and negatives are refused.
        if (!decimal.TryParse(TxtMonthlyAmount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount < 0m)
        {
            MessageBox.Show(this, "Enter a valid monthly amount.", "Owner Drawings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The properties change only after every check passes, so a refused save leaves the
        // caller's values as they were.
        OwnerLabel = ownerLabel;
        MonthlyAmount = amount;
        DebitAccountCode = debit;
        CreditAccountCode = credit;
        DialogResult = true;
    }
}
