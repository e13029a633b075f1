/*
 * Lets the user review and edit the recipient, subject and body of a prepared PDF email, then
 * sends it through the injected sender. The constructor fills the boxes from the payload, and
 * sending reads them back. The PDF bytes and file name come from the payload, not from the boxes.
 */
using System;
using System.Windows;
using RetailERP.Infrastructure.Email;
using RetailERP.Presentation.BackOffice.Printing;

namespace RetailERP.Presentation.BackOffice.Views.Shared;

public partial class EmailComposeDialog : Window
{
    private readonly DocumentEmailPayload _payload;
    private readonly IEmailSender _emailSender;

    public EmailComposeDialog(DocumentEmailPayload payload, IEmailSender emailSender)
    {
        _payload = payload ?? throw new ArgumentNullException(nameof(payload));
        _emailSender = emailSender ?? throw new ArgumentNullException(nameof(emailSender));
        InitializeComponent();
        TxtTo.Text = payload.DefaultToEmail ?? string.Empty;
        TxtSubject.Text = payload.Subject;
        TxtBody.Text = payload.Body;
        TxtAttachment.Text = payload.FileName;
        TxtCustomer.Text = payload.CustomerDisplay;
    }

    private async void BtnSend_Click(object sender, RoutedEventArgs e)
    {
        var to = (TxtTo.Text ?? string.Empty).Trim();
        // The check only asks for a non-blank value containing '@' after trimming, so "a@b"
        // passes, while "   " or "abc" show the warning.
        if (string.IsNullOrWhiteSpace(to) || !to.Contains('@'))
        {
            System.Windows.MessageBox.Show(this, "Enter a valid To email address.", "Email",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Disabling the button stops a second click from starting another send while the await is
        // pending.
        BtnSend.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the message boxes and Close run
            // there. A blank Cc is passed as null.
            await _emailSender.SendAsync(
                    to,
                    TxtSubject.Text ?? string.Empty,
                    TxtBody.Text ?? string.Empty,
                    _payload.PdfBytes,
                    _payload.FileName,
                    string.IsNullOrWhiteSpace(TxtCc.Text) ? null : TxtCc.Text.Trim())
                .ConfigureAwait(true);
            System.Windows.MessageBox.Show(this, "Email sent.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with its text unchanged, so the user can try again.
            System.Windows.MessageBox.Show(this, ex.Message, "Email failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnSend.IsEnabled = true;
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
