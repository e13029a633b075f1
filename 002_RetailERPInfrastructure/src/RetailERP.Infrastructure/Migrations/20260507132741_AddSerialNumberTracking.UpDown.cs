/*
 * Adds serial-number tracking to the schema. Up puts two non-null boolean flags on Products and
 * creates a SerialNumbers table. It then creates SerialMovements and SerialComponents, whose rows
 * each point to one SerialNumbers row through SerialNumberId. SerialNumbers must be created before
 * either child table, because their foreign keys reference its Id. Down undoes this in reverse
 * dependency order: the child tables first, then SerialNumbers, then the two Products columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace RetailERP.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddSerialNumberTracking : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing Products row, which a non-nullable column
            // added to a populated table needs, so serial tracking starts off for all current
            // products.
            migrationBuilder.AddColumn<bool>(
                name: "TrackSerialNumbers",
                table: "Products",
                nullable: false,
                defaultValue: false);

            // Same pattern as TrackSerialNumbers: existing rows start with sub-serial tracking
            // off.
            migrationBuilder.AddColumn<bool>(
                name: "TrackSubSerialNumbers",
                table: "Products",
                nullable: false,
                defaultValue: false);

            // Columns without nullable: true are NOT NULL, so ProductId, SerialNumber, Status,
            // IsActive and CreatedUtc must be supplied on insert. The GRV, invoice and customer
            // ids are plain nullable columns, and this migration declares no foreign keys on them.
            migrationBuilder.CreateTable(
                name: "SerialNumbers",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    ProductId = table.Column<Guid>(),
                    SerialNumber = table.Column<string>(),
                    Status = table.Column<string>(),
                    IsActive = table.Column<bool>(),
                    GrvHeaderId = table.Column<Guid>(nullable: true),
                    GrvLineId = table.Column<Guid>(nullable: true),
                    InvoiceId = table.Column<Guid>(nullable: true),
                    InvoiceLineId = table.Column<Guid>(nullable: true),
                    CustomerId = table.Column<Guid>(nullable: true),
                    DeactivatedUtc = table.Column<DateTime>(nullable: true),
                    DeactivatedReason = table.Column<string>(nullable: true),
                    Notes = table.Column<string>(nullable: true),
                    CreatedUtc = table.Column<DateTime>(),
                    UpdatedUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_SerialNumbers", x => x.Id));

            // Each row records one status change of a serial; PreviousStatus may be null, while
            // NewStatus is required.
            migrationBuilder.CreateTable(
                name: "SerialMovements",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    SerialNumberId = table.Column<Guid>(),
                    MovementType = table.Column<string>(),
                    PreviousStatus = table.Column<string>(nullable: true),
                    NewStatus = table.Column<string>(),
                    GrvHeaderId = table.Column<Guid>(nullable: true),
                    InvoiceId = table.Column<Guid>(nullable: true),
                    CustomerId = table.Column<Guid>(nullable: true),
                    WorkshopJobId = table.Column<Guid>(nullable: true),
                    ReferenceNumber = table.Column<string>(nullable: true),
                    Notes = table.Column<string>(nullable: true),
                    PerformedBy = table.Column<string>(nullable: true),
                    MovementUtc = table.Column<DateTime>(),
                    CreatedUtc = table.Column<DateTime>()
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SerialMovements", x => x.Id);
                    // The foreign key takes the library default of NoAction on delete, so a
                    // SerialNumbers row that still has movements cannot be deleted until those
                    // movements are removed.
                    table.ForeignKey("FK_SerialMovements_SerialNumbers_SerialNumberId", x => x.SerialNumberId, "SerialNumbers", "Id");
                });

            migrationBuilder.CreateTable(
                name: "SerialComponents",
                columns: table => new
                {
                    Id = table.Column<Guid>(),
                    SerialNumberId = table.Column<Guid>(),
                    ComponentType = table.Column<string>(),
                    ComponentSerialNumber = table.Column<string>(),
                    Notes = table.Column<string>(nullable: true),
                    CreatedUtc = table.Column<DateTime>(),
                    UpdatedUtc = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SerialComponents", x => x.Id);
                    // Same NoAction reference as for movements, so a serial's components must be
                    // removed before the serial itself.
                    table.ForeignKey("FK_SerialComponents_SerialNumbers_SerialNumberId", x => x.SerialNumberId, "SerialNumbers", "Id");
                });

            // These indexes support fetching all movements or components of one serial and
            // checking references when a serial is deleted.
            migrationBuilder.CreateIndex("IX_SerialMovements_SerialNumberId", "SerialMovements", "SerialNumberId");
            migrationBuilder.CreateIndex("IX_SerialComponents_SerialNumberId", "SerialComponents", "SerialNumberId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The child tables are dropped first because their foreign keys reference
            // SerialNumbers, and dropping SerialNumbers while those constraints exist would fail.
            migrationBuilder.DropTable(
                name: "SerialComponents");

            migrationBuilder.DropTable(
                name: "SerialMovements");

            migrationBuilder.DropTable(
                name: "SerialNumbers");

            // The flags are removed last, after the serial tables, undoing the first two steps of
            // Up.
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
