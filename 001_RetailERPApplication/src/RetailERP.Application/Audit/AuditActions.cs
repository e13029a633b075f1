/*
 * String constants for audit action names, where each value is spelled exactly like its member
 * name. Because they are const strings, they can be used in switch cases and attribute arguments,
 * and callers get the text compiled in.
 */
namespace RetailERP.Application.Audit;

public static class AuditActions
{
    public const string Created = "Created";
    public const string Updated = "Updated";
    public const string Deleted = "Deleted";
    public const string Posted = "Posted";
    public const string Accepted = "Accepted";
    public const string Closed = "Closed";
    public const string Paid = "Paid";
    public const string Received = "Received";
    public const string Adjusted = "Adjusted";
    public const string Reversed = "Reversed";
    public const string Reconciled = "Reconciled";
    public const string Saved = "Saved";
    public const string Imported = "Imported";
    public const string LoggedIn = "LoggedIn";
    public const string LoggedOut = "LoggedOut";
}
