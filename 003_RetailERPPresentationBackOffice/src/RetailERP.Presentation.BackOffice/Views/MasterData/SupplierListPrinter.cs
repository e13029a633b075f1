/*
 * Adapts supplier rows to the shared master-list printout.
 */
using System.Collections.Generic;
using System.Linq;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

/// <summary>Direct-to-printer output for the Masters → Suppliers list.</summary>
public static class SupplierListPrinter
{
    public sealed record SupplierPrintRow(
        string Code,
        string DisplayName,
        string Email,
        string Phone,
        bool   IsActive);

    /// <summary>
    /// Each row becomes the tuple PrintMasterList expects; inactive suppliers then print grey and
    /// are left out of the active count.
    /// </summary>
    public static void PrintDirect(IReadOnlyList<SupplierPrintRow> rows) =>
        PrintMasterList("Supplier List", "supplier",
            rows.Select(r => (r.Code, r.DisplayName, r.Email, r.Phone, r.IsActive)).ToList());
}
