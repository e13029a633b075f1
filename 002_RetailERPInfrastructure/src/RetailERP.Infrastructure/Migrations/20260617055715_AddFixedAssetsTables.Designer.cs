using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RetailERP.Infrastructure.Persistence;

#nullable disable

namespace RetailERP.Infrastructure.Migrations
{
    public partial class AddFixedAssetsTables : Migration
    {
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
