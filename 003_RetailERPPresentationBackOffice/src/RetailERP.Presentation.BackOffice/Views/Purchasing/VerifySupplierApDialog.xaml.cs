/*
 * Looks up a supplier's accounts payable balance from a typed or searched supplier code. It shows
 * the balance either as an amount owed to the supplier or as an amount in our favour. The supplier
 * search dialog fills the code and name, and Verify or Enter in the code box runs the injected
 * balance use case.
 */
using System.Windows;
using System.Windows.Input;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class VerifySupplierApDialog : Window
{
    private readonly GetSupplierAccountsPayableBalance _getBalance;

    public VerifySupplierApDialog(GetSupplierAccountsPayableBalance getBalance)
    {
        _getBalance = getBalance ?? throw new ArgumentNullException(nameof(getBalance));
        InitializeComponent();
        Loaded += (_, _) => TxtSupplierCode.Focus();
    }

    private void BtnSelectSupplier_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SupplierSearchDialog { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // A cancelled search, or no chosen supplier, leaves the boxes untouched.
        if (dlg.ShowDialog() != true || dlg.SelectedSupplierId == Guid.Empty)
            return;

        TxtSupplierCode.Text = dlg.SelectedSupplierCode ?? string.Empty;
        TxtSupplierName.Text = dlg.SelectedSupplierName;
        // Clearing the balance stops a figure for the previous supplier from showing beside the
        // new one.
        TxtBalance.Text = string.Empty;
    }

    private async void TxtSupplierCode_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        await VerifyAsync();
    }

    private async void BtnVerify_Click(object sender, RoutedEventArgs e) => await VerifyAsync();

    private async Task VerifyAsync()
    {
        var code = (TxtSupplierCode.Text ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            MessageBox.Show(this, "Enter a supplier code.", "Verify AP", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The button stays disabled while the lookup runs and is re-enabled in finally, whether
        // the lookup succeeds or fails.
        BtnVerify.IsEnabled = false;
        try
        {
            var balance = await _getBalance.ExecuteAsync(code).ConfigureAwait(true);
            // Zero and positive balances read as owed to the supplier. A negative balance is shown
            // as a positive figure; for example, -250 gives 250.00 in our favour (debit balance).
            TxtBalance.Text = balance >= 0m
                ? $"{balance:N2} owed to supplier"
                : $"{-balance:N2} in our favour (debit balance)";
        }
        catch (Exception ex)
        {
            TxtBalance.Text = string.Empty;
            MessageBox.Show(this, ex.Message, "Verify AP", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnVerify.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
