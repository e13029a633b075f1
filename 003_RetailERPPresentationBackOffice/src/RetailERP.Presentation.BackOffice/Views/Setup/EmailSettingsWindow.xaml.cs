/*
 * Edits the SMTP settings: on load it copies the values held by SmtpSettingsStore into the form,
 * and Save builds a new SmtpSettings from the form and writes it back. A successful save sets
 * DialogResult to true and closes, while Cancel sets it to false. Load and save errors appear in a
 * message box and leave the window open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Infrastructure.Configuration;

namespace RetailERP.Presentation.BackOffice.Views.Setup;

public partial class EmailSettingsWindow : Window
{
    public EmailSettingsWindow()
    {
        InitializeComponent();
        // The async lambda becomes an async void handler; LoadAsync catches its own exceptions, so
        // none escape it.
        Loaded += async (_, _) => await LoadAsync().ConfigureAwait(true);
    }

    private async Task LoadAsync()
    {
        try
        {
            var smtp = await SmtpSettingsStore.LoadAsync().ConfigureAwait(true);
            ChkEnabled.IsChecked = smtp.IsEnabled;
            TxtHost.Text = smtp.Host;
            TxtPort.Text = smtp.Port.ToString();
            ChkSsl.IsChecked = smtp.EnableSsl;
            TxtUsername.Text = smtp.Username;
            // Null password and CC become empty strings for the controls; on save a blank CC is
            // turned back into null.
            TxtPassword.Password = smtp.Password ?? string.Empty;
            TxtFromEmail.Text = smtp.FromEmail;
            TxtFromName.Text = smtp.FromName;
            TxtDefaultCc.Text = smtp.DefaultCc ?? string.Empty;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Non-numeric, zero or negative ports fall back to 587; for example "abc" or "-25"
            // both save 587.
            if (!int.TryParse(TxtPort.Text, out var port) || port <= 0)
                port = 587;

            var smtp = new SmtpSettings
            {
                IsEnabled = ChkEnabled.IsChecked == true,
                Host = (TxtHost.Text ?? string.Empty).Trim(),
                Port = port,
                EnableSsl = ChkSsl.IsChecked == true,
                Username = (TxtUsername.Text ?? string.Empty).Trim(),
                Password = TxtPassword.Password ?? string.Empty,
                FromEmail = (TxtFromEmail.Text ?? string.Empty).Trim(),
                FromName = (TxtFromName.Text ?? string.Empty).Trim(),
                DefaultCc = string.IsNullOrWhiteSpace(TxtDefaultCc.Text) ? null : TxtDefaultCc.Text.Trim(),
            };

            await SmtpSettingsStore.SaveAsync(smtp).ConfigureAwait(true);
            MessageBox.Show(this, "Email settings saved.", "Email Settings", MessageBoxButton.OK, MessageBoxImage.Information);
            // A caller using ShowDialog sees true only after the store has saved without throwing.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Settings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
