/*
 * Fills the receive dialog's supplier header from a supplier record, then looks up that supplier's
 * accounts-payable balance in the ledger. The text fields are set before the first await, so they
 * are filled even if the balance lookup fails. The balance query uses its own database context,
 * which is disposed in a finally block. Any error in the balance step shows "0.00", while errors
 * before it raise a warning message box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;
using ClosedXML.Excel;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public partial class ReceivePurchaseOrderDialog : Window
    {
        /// <summary>
        /// Being async void, callers cannot await this, so they get control back once the first
        /// database query starts.
        /// </summary>
        private async void PopulateHeaderFromSupplier(SupplierEntity supplier)
        {
            try
            {
                txtAccount.Text = supplier.SupplierCode ?? string.Empty;
                txtName.Text = supplier.DisplayName ?? string.Empty;
                txtCode.Text = supplier.SupplierCode ?? string.Empty;

                var address = new List<string>();
                if (!string.IsNullOrWhiteSpace(supplier.AddressLine1)) address.Add(supplier.AddressLine1);
                if (!string.IsNullOrWhiteSpace(supplier.AddressLine2)) address.Add(supplier.AddressLine2);
                if (!string.IsNullOrWhiteSpace(supplier.AddressLine3)) address.Add(supplier.AddressLine3);
                if (!string.IsNullOrWhiteSpace(supplier.AddressLine4)) address.Add(supplier.AddressLine4);
                if (!string.IsNullOrWhiteSpace(supplier.CityCode)) address.Add(supplier.CityCode);
                txtAddress.Text = string.Join(Environment.NewLine, address);

                // Only filled contact fields become labelled parts, and an empty list joins to an
                // empty memo.
                var memoParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(supplier.ContactName)) memoParts.Add($"ATT: {supplier.ContactName}");
                if (!string.IsNullOrWhiteSpace(supplier.Phone)) memoParts.Add($"TEL: {supplier.Phone}");
                if (!string.IsNullOrWhiteSpace(supplier.Email)) memoParts.Add($"EMAIL: {supplier.Email}");
                if (!string.IsNullOrWhiteSpace(supplier.VatNumber)) memoParts.Add($"VAT: {supplier.VatNumber}");
                if (!string.IsNullOrWhiteSpace(supplier.CompanyRegistrationNumber)) memoParts.Add($"REG: {supplier.CompanyRegistrationNumber}");
                txtMemo.Text = string.Join("  |  ", memoParts);

                txtRepCode.Text = string.Empty;
                // Terms of zero or less fall back to 30, so 0 shows "30" and 45 shows "45".
                txtTerms.Text = supplier.PaymentTermsDays > 0
                    ? supplier.PaymentTermsDays.ToString(CultureInfo.InvariantCulture)
                    : 30.ToString(CultureInfo.InvariantCulture);
                txtSupplierDiscount.Text = "0.00";

                // Credit = AP account credit-debit balance for this supplier
                try
                {
                    var dbCredit = new RetailErpDbContext(
                        new DbContextOptionsBuilder<RetailErpDbContext>()
                            .UseBooks(ReceivePurchaseOrderDialog.ResolveConnectionString())
                            .Options);
                    try
                    {
                        // Passes a selector for the accounts-payable setting, with "2100" as the
                        // second argument.
                        var apCode = ReceivePurchaseOrderDialog.ResolveGlAccountCode(s => s.AccountsPayable, "2100");
                        var apAccount = await dbCredit.Accounts
                            .AsNoTracking()
                            .FirstOrDefaultAsync(a => a.IsActive && a.Code == apCode)
                            .ConfigureAwait(true);
                        // With no active account of that code, the balance shows "0.00" instead of
                        // running the line query.
                        if (apAccount != null)
                        {
                            var supplierCode = supplier.SupplierCode ?? string.Empty;
                            // Ledger lines count for this supplier when their entry memo contains
                            // the supplier code; credits 500 and debits 200 give "300.00".
                            var credit = await dbCredit.JournalEntryLines
                                .AsNoTracking()
                                .Where(l => l.AccountId == apAccount.Id
                                         && l.JournalEntry != null
                                         && l.JournalEntry.Memo != null
                                         && l.JournalEntry.Memo.Contains(supplierCode))
                                .SumAsync(l => l.Credit - l.Debit)
                                .ConfigureAwait(true);
                            // ConfigureAwait(true) brings this continuation back to the UI thread,
                            // where the text box may be set.
                            txtCreditBalances.Text = credit.ToString("0.00", CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            txtCreditBalances.Text = "0.00";
                        }
                    }
                    finally { await dbCredit.DisposeAsync(); }
                }
                catch { txtCreditBalances.Text = "0.00"; }
            }
            catch (Exception ex)
            {
                // Shows the message of any error from the header step.
                MessageBox.Show(ex.Message, "Load Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
