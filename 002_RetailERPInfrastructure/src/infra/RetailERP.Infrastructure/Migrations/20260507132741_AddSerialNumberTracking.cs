using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RetailERP.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddSerialNumberTracking : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SerialComponents");

            migrationBuilder.DropTable(
                name: "SerialMovements");

            migrationBuilder.DropTable(
                name: "SerialNumbers");

            migrationBuilder.DropColumn(
                name: "TrackSerialNumbers",
                table: "Products",
                schema: "dbo");

            migrationBuilder.DropColumn(
                name: "TrackSubSerialNumbers",
                table: "Products",
                schema: "dbo");
        }
    }
}
