using System.Security.Cryptography;
using System.Text.Json;

namespace RetailERP.Presentation.BackOffice.Licence;

public sealed record LicencePayload(
    string CustomerName,
    string Tier,
    int MaxCompanies,
    int MaxUsers,
    string IssuedUtc,
    string? CipcNumber = null);

public sealed record LicenceInfo(
    string CustomerName,
    string Tier,
    int MaxCompanies,
    int MaxUsers,
    DateTime IssuedUtc,
    bool IsValid,
    string Message,
    string? CipcNumber = null);
