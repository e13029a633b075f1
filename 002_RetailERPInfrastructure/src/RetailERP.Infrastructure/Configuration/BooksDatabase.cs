/*
 * Maps company books to SQLite connection strings and file paths, keeps a books file in step with
 * the EF Core model, and hands out named counters. The schema check diffs an empty model against
 * the current one, reads the tables and columns that actually exist, and runs only the create
 * statements for what is missing. Nothing is dropped or altered.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Infrastructure.Configuration;

/// <summary>
/// The books of each company are one SQLite file under %ProgramData%\RetailERP\Books.
/// </summary>
public static class BooksDatabase
{
    /// <summary>Turns a connection string or a file path into a SQLite connection string; none means the active company.</summary>
    public static string Normalize(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return CompanyDatabaseConnection.ResolveActiveConnectionString();

        var value = connectionString.Trim();
        // Text containing '=' is parsed as a connection string; anything else is taken as a path,
        // so a.db becomes Data Source=a.db.
        var builder = value.Contains('=')
            ? new SqliteConnectionStringBuilder(value)
            : new SqliteConnectionStringBuilder { DataSource = value };

        return builder.ToString();
    }

    public static string FilePathFor(string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
            throw new ArgumentException("Database name is required.", nameof(databaseName));

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RetailERP",
            "Books");

        // This runs on every call so the folder exists before SQLite opens a file in it; " Acme "
        // maps to Acme.db there.
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, databaseName.Trim() + ".db");
    }

    /// <summary>
    /// Creates a new books file from the model, or adds the tables and columns the model has gained to an existing one.
    /// </summary>
    public static async Task EnsureReadyAsync(RetailErpDbContext db, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);

        // True means the file was just created with the full schema, so nothing is left to add.
        if (await db.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false))
            return;

        var model = db.GetService<IDesignTimeModel>().Model;
        // A diff from a null model gives every operation needed to build the schema from nothing;
        // these are then filtered against what exists.
        var wanted = db.GetService<IMigrationsModelDiffer>().GetDifferences(null, model.GetRelationalModel());

        // The connection is held open so the schema read and every generated command share one
        // connection; the finally block closes it.
        await db.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await ReadTablesAsync(db.Database.GetDbConnection(), cancellationToken).ConfigureAwait(false);
            var missing = new List<MigrationOperation>();

            foreach (var operation in wanted)
            {
                switch (operation)
                {
                    // A table that does not exist is created whole with all its columns.
                    case CreateTableOperation table when !existing.ContainsKey(table.Name):
                        missing.Add(table);
                        break;
                    case CreateTableOperation table:
                        // For a table that exists, each model column it lacks becomes an
                        // add-column statement; names are compared ignoring case.
                        foreach (var column in table.Columns.Where(c => !existing[table.Name].Contains(c.Name)))
                        {
                            // A column taken out of a create-table operation needs its table name
                            // set before it can be generated on its own.
                            column.Table = table.Name;
                            // SQLite will not add a NOT NULL column without a default, so one is
                            // supplied: the CLR default for value types (0, false, empty Guid),
                            // empty text for strings, and an empty byte array otherwise.
                            if (!column.IsNullable && column.DefaultValueSql is null && column.ComputedColumnSql is null)
                            {
                                column.DefaultValue ??= column.ClrType.IsValueType
                                    ? Activator.CreateInstance(column.ClrType)
                                    : column.ClrType == typeof(string) ? string.Empty : Array.Empty<byte>();
                            }

                            missing.Add(column);
                        }

                        break;
                    // Indexes are created only along with a new table; indexes missing from
                    // existing tables, and every other kind of operation, are skipped.
                    case CreateIndexOperation index when !existing.ContainsKey(index.Table):
                        missing.Add(index);
                        break;
                }
            }

            foreach (var command in db.GetService<IMigrationsSqlGenerator>().Generate(missing, model))
                await db.Database.ExecuteSqlRawAsync(command.CommandText, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await db.Database.CloseConnectionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Next value of a named counter kept in the books file (the first value is 0).</summary>
    public static async Task<long> NextNumberAsync(
        DbConnection connection,
        string sequenceName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await using var command = connection.CreateCommand();
        // The table is created on first use. The first call for a name stores and returns 0, and
        // each later call adds 1 and returns the new value, giving 0, 1, 2 for each books file.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS "NumberSequences" ("Name" TEXT NOT NULL PRIMARY KEY, "LastValue" INTEGER NOT NULL);
            INSERT INTO "NumberSequences" ("Name", "LastValue") VALUES ($name, 0)
            ON CONFLICT ("Name") DO UPDATE SET "LastValue" = "LastValue" + 1
            RETURNING "LastValue";
            """;

        var parameter = command.CreateParameter();
        parameter.ParameterName = "$name";
        parameter.Value = sequenceName;
        command.Parameters.Add(parameter);

        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    private static async Task<Dictionary<string, HashSet<string>>> ReadTablesAsync(
        DbConnection connection,
        CancellationToken cancellationToken)
    {
        var tables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        await using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT m.name, p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'";

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var table = reader.GetString(0);
            if (!tables.TryGetValue(table, out var columns))
                tables[table] = columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            columns.Add(reader.GetString(1));
        }

        return tables;
    }
}
