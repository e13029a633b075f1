/*
 * Opens the compose dialog for a prepared document, or shows a warning when there is no payload. A
 * new SMTP sender is created on each call and handed to the dialog, which does the sending itself.
 */
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Infrastructure.Email;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Views.Shared;

namespace RetailERP.Presentation.BackOffice.Views.Shared;

/// <summary>Lightweight compose dialog; sends via <see cref="SmtpEmailSender"/>.</summary>
public static class DocumentEmailUi
{
    public static async Task SendAsync(Window owner, Printing.DocumentEmailPayload? payload)
    {
        if (payload == null)
        {
            MessageBox.Show(owner, "Document could not be prepared for email.", "Email", MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        IEmailSender sender = new SmtpEmailSender();

        var dlg = new EmailComposeDialog(payload, sender) { Owner = owner };
        // ShowDialog blocks until the dialog closes, so the returned task completes only after the
        // user sends or cancels.
        dlg.ShowDialog();
        await Task.CompletedTask.ConfigureAwait(true);
    }
}
