/*
 * Extends the company settings table with ten optional contact, address, branch and notes columns,
 * and removes them again on rollback. Up and Down are mirror images: every column added in Up is
 * dropped by name in Down, all in the dbo schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailERP.Infrastructure.Persistence;

#nullable disable

namespace RetailERP.Infrastructure.Migrations;

/// <summary>
/// The context binding and this migration id are what Entity Framework Core uses to discover the
/// migration, sort it among others by the timestamped id and record it in the migrations history
/// table, so renaming the id makes an applied database see it as pending.
/// </summary>
[DbContext(typeof(RetailErpDbContext))]
[Migration("20260410113000_AddCompanySetupExtendedFields")]
public class AddCompanySetupExtendedFields : Migration
{
    /// <summary>
    /// Every column is nullable, so existing rows simply receive NULL and no default value is
    /// needed; the additions are independent, so their order does not matter.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The explicit SQL Server type and maxLength state the same length, here 50, and should be
        // changed together.
        migrationBuilder.AddColumn<string>(
            name: "Telephone",
            table: "CompanySettings",
            type: "nvarchar(50)",
            maxLength: 50,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Email",
            table: "CompanySettings",
            type: "nvarchar(200)",
            maxLength: 200,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "AddressLine1",
            table: "CompanySettings",
            type: "nvarchar(200)",
            maxLength: 200,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "AddressLine2",
            table: "CompanySettings",
            type: "nvarchar(200)",
            maxLength: 200,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Area",
            table: "CompanySettings",
            type: "nvarchar(100)",
            maxLength: 100,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "City",
            table: "CompanySettings",
            type: "nvarchar(100)",
            maxLength: 100,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Province",
            table: "CompanySettings",
            type: "nvarchar(100)",
            maxLength: 100,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PostalCode",
            table: "CompanySettings",
            type: "nvarchar(20)",
            maxLength: 20,
            schema: "dbo",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "BranchName",
            table: "CompanySettings",
            type: "nvarchar(200)",
            maxLength: 200,
            schema: "dbo",
            nullable: true);

        // Notes has the widest limit, 2000 characters.
        migrationBuilder.AddColumn<string>(
            name: "Notes",
            table: "CompanySettings",
            type: "nvarchar(2000)",
            maxLength: 2000,
            schema: "dbo",
            nullable: true);
    }

    /// <summary>
    /// Rolling back discards any values already stored in these ten columns.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each name, table and schema must match the corresponding AddColumn in Up exactly, or the
        // drop fails.
        migrationBuilder.DropColumn(name: "Telephone", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "Email", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "AddressLine1", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "AddressLine2", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "Area", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "City", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "Province", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "PostalCode", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "BranchName", table: "CompanySettings", schema: "dbo");
        migrationBuilder.DropColumn(name: "Notes", table: "CompanySettings", schema: "dbo");
    }
}
