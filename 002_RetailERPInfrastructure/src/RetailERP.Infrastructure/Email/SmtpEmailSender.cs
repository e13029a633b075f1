/*
 * Sends one plain-text email over SMTP using settings loaded from SmtpSettingsStore on each call.
 * It checks the recipient and the loaded settings first, then builds the message with an optional
 * CC and at most one PDF attachment. A new SmtpClient is created for each send, and the attachment
 * is disposed in a finally block.
 */
using System.IO;
using System.Net;
using System.Net.Mail;
using RetailERP.Infrastructure.Configuration;

namespace RetailERP.Infrastructure.Email;

public sealed class SmtpEmailSender : IEmailSender
{
    public async Task SendAsync(
        string toEmail,
        string subject,
        string body,
        byte[]? attachmentBytes = null,
        string? attachmentFileName = null,
        string? ccEmail = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(toEmail))
        {
            throw new ArgumentException("Recipient email is required.", nameof(toEmail));
        }

        // Any missing or disabled setting throws before a message is built.
        var smtp = await SmtpSettingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);

        if (!smtp.IsEnabled)
        {
            throw new InvalidOperationException(
                "Email is not enabled. Open Setup → Email / SMTP Settings and enable SMTP.");
        }

        if (string.IsNullOrWhiteSpace(smtp.Host))
        {
            throw new InvalidOperationException("SMTP host is not configured.");
        }

        if (string.IsNullOrWhiteSpace(smtp.FromEmail))
        {
            throw new InvalidOperationException("SMTP From email is not configured.");
        }

        using var message = new MailMessage
        {
            From = new MailAddress(
                smtp.FromEmail.Trim(),
                string.IsNullOrWhiteSpace(smtp.FromName) ? smtp.FromEmail.Trim() : smtp.FromName.Trim()),
            Subject = subject?.Trim() ?? string.Empty,
            Body = body ?? string.Empty,
            IsBodyHtml = false
        };

        message.To.Add(toEmail.Trim());

        // A non-blank ccEmail overrides DefaultCc; when both are blank, no CC is added.
        var cc = string.IsNullOrWhiteSpace(ccEmail) ? smtp.DefaultCc : ccEmail;
        if (!string.IsNullOrWhiteSpace(cc))
        {
            message.CC.Add(cc.Trim());
        }

        Attachment? attachment = null;
        try
        {
            // Null or zero-length bytes add no attachment; the content type is always
            // application/pdf, whatever the file name.
            if (attachmentBytes is { Length: > 0 })
            {
                var stream = new MemoryStream(attachmentBytes);
                attachment = new Attachment(
                    stream,
                    string.IsNullOrWhiteSpace(attachmentFileName) ? "document.pdf" : attachmentFileName!,
                    "application/pdf");
                message.Attachments.Add(attachment);
            }

            // A port of zero or less falls back to 587, so Port = 0 connects to the host on 587.
            using var client = new SmtpClient(smtp.Host.Trim(), smtp.Port <= 0 ? 587 : smtp.Port)
            {
                EnableSsl = smtp.EnableSsl,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                UseDefaultCredentials = false
            };

            // Credentials are set only when a username exists; a null Password becomes an empty
            // string.
            if (!string.IsNullOrWhiteSpace(smtp.Username))
            {
                client.Credentials = new NetworkCredential(
                    smtp.Username.Trim(),
                    smtp.Password ?? string.Empty);
            }

            await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs even when sending throws, releasing the attachment and its MemoryStream.
            attachment?.Dispose();
        }
    }
}
