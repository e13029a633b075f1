/*
 * One selectable company: its display name, database name and primary flag.
 */
namespace RetailERP.Application.Companies;

public sealed record CompanyCatalogEntry(
    Guid Id,
    string DisplayName,
    string DatabaseName,
    bool IsPrimary);
