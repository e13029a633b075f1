/*
 * Prints the customer list. It projects each row into a tuple of code, name, email, phone and
 * active flag, then passes the list, a title and the noun customer to the shared PrintMasterList
 * helper.
 */
using System.Collections.Generic;
using System.Linq;
using static RetailERP.Presentation.BackOffice.Printing.TabularReportPrinter;

namespace RetailERP.Presentation.BackOffice.Views.MasterData
{
    /// <summary>Direct-to-printer output for the Masters → Customers list.</summary>
    public static class CustomerListPrinter
    {
        public sealed record CustomerPrintRow(
            string Code,
            string DisplayName,
            string Email,
            string Phone,
            bool   IsActive);

        public static void PrintDirect(IReadOnlyList<CustomerPrintRow> rows) =>
            PrintMasterList("Customer List", "customer",
                rows.Select(r => (r.Code, r.DisplayName, r.Email, r.Phone, r.IsActive)).ToList());
    }
}
