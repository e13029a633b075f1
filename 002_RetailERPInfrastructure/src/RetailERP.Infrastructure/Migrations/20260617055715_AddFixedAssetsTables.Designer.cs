using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailERP.Infrastructure.Persistence;

#nullable disable

namespace RetailERP.Infrastructure.Migrations
{
    public partial class AddFixedAssetsTables : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "FixedAssets",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    CompanyId = table.Column<Guid>(),
                    AssetNumber = table.Column<string>(maxLength: 32),
                    Description = table.Column<string>(maxLength: 256),
                    Category = table.Column<int>(),
                    Status = table.Column<int>(),
                    SerialNumber = table.Column<string>(maxLength: 128, nullable: true),
                    Location = table.Column<string>(maxLength: 128, nullable: true),
                    Notes = table.Column<string>(maxLength: 2000, nullable: true),
                    SupplierReference = table.Column<string>(maxLength: 128, nullable: true),
                    AssetAccountId = table.Column<Guid>(),
                    AccumulatedDepreciationAccountId = table.Column<Guid>(),
                    DepreciationExpenseAccountId = table.Column<Guid>(),
                    AcquisitionDateUtc = table.Column<DateTime>(),
                    AcquisitionCost = table.Column<decimal>(),
                    OpeningAccumulatedDepreciation = table.Column<decimal>(),
                    AccumulatedDepreciationPosted = table.Column<decimal>(),
                    ResidualValue = table.Column<decimal>(),
                    UsefulLifeMonths = table.Column<int>(),
                    IsOpeningBalance = table.Column<bool>(),
                    AcquisitionJournalEntryId = table.Column<Guid>(nullable: true),
                    DisposalDateUtc = table.Column<DateTime>(nullable: true),
                    DisposalProceeds = table.Column<decimal>(nullable: true),
                    DisposalJournalEntryId = table.Column<Guid>(nullable: true),
                    CreatedBy = table.Column<string>(maxLength: 256, nullable: true),
                    CreatedUtc = table.Column<DateTime>(),
                    UpdatedUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_FixedAssets", x => x.Id));

            migrationBuilder.CreateTable(
                name: "FixedAssetDepreciationLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    CompanyId = table.Column<Guid>(),
                    FixedAssetId = table.Column<Guid>(),
                    FinancialYear = table.Column<int>(),
                    FinancialMonth = table.Column<int>(),
                    Amount = table.Column<decimal>(),
                    JournalEntryId = table.Column<Guid>(),
                    PostedUtc = table.Column<DateTime>()
                },
                constraints: table => table.PrimaryKey("PK_FixedAssetDepreciationLines", x => x.Id));

            migrationBuilder.CreateIndex("IX_FixedAssets_AssetNumber", "FixedAssets", "AssetNumber", unique: true);
            migrationBuilder.CreateIndex("IX_FixedAssets_Status", "FixedAssets", "Status");
            migrationBuilder.CreateIndex("IX_FixedAssets_CompanyId", "FixedAssets", "CompanyId");
            migrationBuilder.CreateIndex(
                "IX_FixedAssetDepreciationLines_FixedAssetId_FinancialYear_FinancialMonth",
                "FixedAssetDepreciationLines",
                new[] { "FixedAssetId", "FinancialYear", "FinancialMonth" },
                unique: true);
            migrationBuilder.CreateIndex("IX_FixedAssetDepreciationLines_JournalEntryId", "FixedAssetDepreciationLines", "JournalEntryId");
            migrationBuilder.CreateIndex("IX_FixedAssetDepreciationLines_CompanyId", "FixedAssetDepreciationLines", "CompanyId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FixedAssetDepreciationLines",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "FixedAssets",
                schema: "dbo");
        }
    }
}
