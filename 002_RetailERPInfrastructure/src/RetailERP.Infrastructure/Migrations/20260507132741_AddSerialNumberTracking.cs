/*
 * Entity Framework Core migration class with an empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace RetailERP.Infrastructure.Migrations
{
    public partial class AddSerialNumberTracking : Migration
    {
        public AddSerialNumberTracking()
        {
        }
    }
}
