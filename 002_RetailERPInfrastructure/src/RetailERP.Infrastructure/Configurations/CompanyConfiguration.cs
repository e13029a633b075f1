using RetailERP.Application.Companies;

namespace RetailERP.Infrastructure.Configurations;

/// <summary>
/// Exposes CompanySession.FallbackCompanyId, read once when the type is initialized.
/// </summary>
public static class CompanyConfiguration
{
    /// <summary>Id of the primary company.</summary>
    public static readonly Guid DefaultCompanyId = CompanySession.FallbackCompanyId;
}
