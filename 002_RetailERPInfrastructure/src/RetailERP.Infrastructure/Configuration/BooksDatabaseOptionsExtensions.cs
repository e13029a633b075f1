/*
 * Lets a DbContext options builder, plain or typed, be pointed at the books database: each
 * overload passes the connection string, possibly null, through BooksDatabase.Normalize and
 * configures SQLite with the result.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;

namespace Microsoft.EntityFrameworkCore;

public static class BooksDatabaseOptionsExtensions
{
    public static DbContextOptionsBuilder UseBooks(this DbContextOptionsBuilder builder, string? connectionString = null)
    {
        builder.UseSqlite(BooksDatabase.Normalize(connectionString));
        return builder;
    }

    public static DbContextOptionsBuilder<TContext> UseBooks<TContext>(this DbContextOptionsBuilder<TContext> builder, string? connectionString = null)
        where TContext : DbContext
    {
        builder.UseSqlite(BooksDatabase.Normalize(connectionString));
        return builder;
    }

}
