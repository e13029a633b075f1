using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Companies;
using RetailERP.Domain.Entities;

namespace RetailERP.Infrastructure.Persistence;

internal static class CompanyQueryFilterApplicator
{
    public static void Apply(ModelBuilder modelBuilder)
    {
    }
}
