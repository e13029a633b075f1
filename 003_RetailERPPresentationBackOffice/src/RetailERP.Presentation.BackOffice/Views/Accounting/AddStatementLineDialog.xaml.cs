/*
 * Modal dialog that collects one bank statement line. The OK handler requires a non-blank
 * description and a non-zero amount. Only when both pass does it set Result and a true
 * DialogResult, so callers should read Result only after the dialog returns true.
 */
using System.Globalization;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public sealed record NewStatementLine(DateTime Date, string Description, decimal Amount, string? Reference);

public partial class AddStatementLineDialog : Window
{
    public NewStatementLine Result { get; private set; } = null!;

    public AddStatementLineDialog()
    {
        InitializeComponent();
        DpDate.SelectedDate = DateTime.Today;
        Loaded += (_, _) => TxtDescription.Focus();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        var description = (TxtDescription.Text ?? string.Empty).Trim();
        if (description.Length == 0)
        {
            MessageBox.Show(this, "Enter a description.", "Add Statement Line", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The amount is parsed with the current culture's separators, so in en-US "1,234.50"
        // parses as 1234.50. Negative amounts pass; zero or unparsable text does not.
        if (!decimal.TryParse(TxtAmount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount == 0m)
        {
            MessageBox.Show(this, "Enter a non-zero amount.", "Add Statement Line", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var reference = (TxtReference.Text ?? string.Empty).Trim();
        Result = new NewStatementLine(
            (DpDate.SelectedDate ?? DateTime.Today).Date,
            description,
            amount,
            reference.Length == 0 ? null : reference);
        DialogResult = true;
    }
}
