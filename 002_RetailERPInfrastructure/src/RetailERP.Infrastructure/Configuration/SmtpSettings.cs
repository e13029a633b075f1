/*
 * Mail server settings that default to port 587 with SSL on and sending off until IsEnabled is
 * set; Password and DefaultCc may be null.
 */
namespace RetailERP.Infrastructure.Configuration;

public sealed class SmtpSettings
{
    public bool IsEnabled { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public bool EnableSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string FromEmail { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
    public string? DefaultCc { get; set; }
}
