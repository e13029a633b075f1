using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailERP.Domain.Entities;

namespace RetailERP.Infrastructure.Persistence;

internal static class CompanyQueryFilterApplicator
{
    public static void Apply(ModelBuilder modelBuilder, RetailErpDbContext context)
    {
        ApplyCompanyFilter<CompanySettingsEntity>(modelBuilder, context);
        ApplyCompanyFilter<AppUserEntity>(modelBuilder, context);
        ApplyCompanyFilter<FinancialPeriod>(modelBuilder, context);
        ApplyCompanyFilter<SalesOrderEntity>(modelBuilder, context);
    }

    /// <summary>Rows of other companies stay hidden unless a query calls IgnoreQueryFilters().</summary>
    private static void ApplyCompanyFilter<TEntity>(ModelBuilder modelBuilder, RetailErpDbContext context)
        where TEntity : class
    {
        var entity = Expression.Parameter(typeof(TEntity), "e");
        var companyId = Expression.Property(entity, "CompanyId");
        // A member of the context instance, so EF Core reads it per query instead of baking the first id in.
        var activeCompanyId = Expression.Property(Expression.Constant(context), nameof(RetailErpDbContext.ActiveCompanyId));
        var filter = Expression.Lambda<Func<TEntity, bool>>(Expression.Equal(companyId, activeCompanyId), entity);
        modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
    }
}
