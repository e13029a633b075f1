/*
 * Contract for sending one email to a single recipient, with an optional attachment and copy
 * address.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RetailERP.Infrastructure.Email;

public interface IEmailSender
{
    Task SendAsync(string toEmail, string subject, string body, byte[]? attachmentBytes = null, string? attachmentFileName = null, string? ccEmail = null, CancellationToken cancellationToken = default);
}
