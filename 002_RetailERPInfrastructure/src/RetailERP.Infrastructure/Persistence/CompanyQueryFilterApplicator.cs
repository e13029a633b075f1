using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Domain.Entities;

namespace RetailERP.Infrastructure.Persistence;

internal static class CompanyQueryFilterApplicator
{
    public static void Apply(ModelBuilder modelBuilder)
    {
        ApplyCompanyFilter<CompanySettingsEntity>(modelBuilder);
        ApplyCompanyFilter<AppUserEntity>(modelBuilder);
        ApplyCompanyFilter<FinancialPeriod>(modelBuilder);
        ApplyCompanyFilter<SalesOrderEntity>(modelBuilder);
    }

    /// <summary>Rows of other companies stay hidden unless a query calls IgnoreQueryFilters().</summary>
    private static void ApplyCompanyFilter<TEntity>(ModelBuilder modelBuilder)
        where TEntity : class
    {
        var entity = Expression.Parameter(typeof(TEntity), "e");
        var companyId = Expression.Property(entity, "CompanyId");
        var activeCompanyId = Expression.Property(null, typeof(CompanySession), nameof(CompanySession.ActiveCompanyId));
        var filter = Expression.Lambda<Func<TEntity, bool>>(Expression.Equal(companyId, activeCompanyId), entity);
        modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
    }
}
