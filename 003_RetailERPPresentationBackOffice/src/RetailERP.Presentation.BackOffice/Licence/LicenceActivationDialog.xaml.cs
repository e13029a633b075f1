/*
 * Collects a licence key from the user and passes it to LicenceValidator.Activate, then shows the
 * result in the status text. On success it sets IsActivated, shows the licence details in a
 * message box and closes with DialogResult true. Exit closes with DialogResult false.
 */
using System.Windows;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Licence;

public partial class LicenceActivationDialog : Window
{
    /// <summary>
    /// Set to true only after a successful activation, just before the dialog closes.
    /// </summary>
    public bool IsActivated { get; private set; }

    public LicenceActivationDialog()
    {
        InitializeComponent();
        TxtLicenceKey.Focus();
    }

    private void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        var key = (TxtLicenceKey.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            TxtStatus.Text = "Please enter your licence key.";
            return;
        }

        TxtStatus.Text = "Validating...";
        // Disabled so a second click can't start another activation while this one runs. It is
        // re-enabled only on failure, because success closes the window.
        BtnActivate.IsEnabled = false;

        var result = LicenceValidator.Activate(key);

        if (!result.IsValid)
        {
            TxtStatus.Text = result.Message;
            TxtStatus.Foreground = System.Windows.Media.Brushes.Red;
            BtnActivate.IsEnabled = true;
            return;
        }

        TxtStatus.Text = result.Message;
        TxtStatus.Foreground = System.Windows.Media.Brushes.DarkGreen;
        IsActivated = true;

        // The CipcNumber line appears only when the licence carries one; otherwise that segment is
        // an empty string.
        MessageBox.Show(this,
            $"Licence activated successfully!\n\n" +
            $"Customer : {result.CustomerName}\n" +
            $"{(result.CipcNumber == null ? "" : "CIPC No  : " + result.CipcNumber + "\n")}" +
            $"Tier     : {result.Tier}\n" +
            $"Companies: {result.MaxCompanies}\n" +
            $"Users    : {result.MaxUsers}",
            "Licence Activated",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        DialogResult = true;
        Close();
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
