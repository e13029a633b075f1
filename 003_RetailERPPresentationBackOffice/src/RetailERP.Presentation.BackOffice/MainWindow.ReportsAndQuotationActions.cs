/*
 * Opens the back-office report, banking, quotation and sales-order screens from the main window.
 * Most report methods follow one pattern: a permission check, a new DI scope, the window resolved
 * from that scope, and the scope handed to OpenReportWorkspace along with the secondary flyout
 * that owns the report. The scope is disposed here only if resolving or opening throws. The VAT
 * screens first read the VAT registration flag from the earliest company settings row. Quotation
 * actions run a picker and then either load the picked record into a new quotation window or
 * change its Status in a short-lived DbContext. The async void handlers catch every exception and
 * show it in a message box.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Views.Accounting;
using RetailERP.Presentation.BackOffice.Views.Sales;
using RetailERP.Presentation.BackOffice.Views.Purchasing;
using RetailERP.Presentation.BackOffice.Views.Compliance;
using RetailERP.Presentation.BackOffice.Security;

using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using UglyToad.PdfPig;
using System.Windows.Threading;
using System.Security.Cryptography;
using ClosedXML.Excel;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    /// <summary>
    /// EnsureAnyPermission receives both the trial balance and general ledger codes. A false result
    /// ends the method before any scope or window is created.
    /// </summary>
    private void ShowCashBankBalancesReport()
    {
        if (!EnsureAnyPermission("Cash & Bank Balances", "You do not have permission to access Cash & Bank Balances.",
                "reporting.trial_balance", "reporting.general_ledger"))
            return;

        // The scope is not wrapped in a using block because it is passed to OpenReportWorkspace
        // and must outlive this method. It is disposed here only on the failure path, and the
        // exception is rethrown after disposal.
        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<CashBankBalancesWindow>();
            OpenReportWorkspace(w, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Passes five reporting permission codes to EnsureAnyPermission, the widest set in this file,
    /// and then follows the same scope-and-workspace pattern as the other reports.
    /// </summary>
    private void ShowMonthlyManagementPack()
    {
        if (!EnsureAnyPermission("Monthly Management Pack", "You do not have permission to access the Monthly Management Pack.",
                "reporting.trial_balance", "reporting.general_ledger", "reporting.debtor_statements", "reporting.creditor_balances", "reporting.vat_summary"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<MonthlyManagementPackWindow>();
            OpenReportWorkspace(w, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Uses EnsurePermission with a single code, unlike the statement and register reports, which
    /// accept a list of alternatives.
    /// </summary>
    private void ShowGeneralLedger()
    {
        if (!EnsurePermission("General Ledger", "You do not have permission to access General Ledger.",
                "reporting.general_ledger"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<GeneralLedgerWindow>();
            OpenReportWorkspace(w, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// The window opens under the supplier reports flyout, but the general ledger code is also
    /// listed for access.
    /// </summary>
    private void ShowSupplierAccountsPayableLedgerReport()
    {
        if (!EnsureAnyPermission("Supplier Statement", "You do not have permission to access Supplier Statement.",
                "reporting.creditor_balances", "reporting.general_ledger"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<SupplierStatementWindow>();
            OpenReportWorkspace(w, ShowSupplierReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Opens under the debtor reports flyout. Either the debtor statements code or the general
    /// ledger code is passed for access.
    /// </summary>
    private void ShowCustomerAccountsReceivableLedgerReport()
    {
        if (!EnsureAnyPermission("Customer Statement", "You do not have permission to access Customer Statement.",
                "reporting.debtor_statements", "reporting.general_ledger"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<CustomerStatementWindow>();
            OpenReportWorkspace(w, ShowDebtorReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// The VAT registration check runs before the permission check, so this method queries the
    /// database and may show the not-registered message before any permission is tested.
    /// ShowVatSummaryReport uses the opposite order.
    /// </summary>
    private void ShowSarsCompliance()
    {
        if (!IsCompanyVatRegistered()) return;

        if (!EnsureAnyPermission("SARS Compliance", "You do not have permission to access SARS Compliance.",
                "reporting.sars_compliance", "reporting.vat_summary", "reporting.trial_balance"))
            return;

        // The window is opened with OpenWorkspaceWindow, which takes no scope, so the scope's
        // lifetime is tied to the window through its Closed event.
        CollapseToFlyout();
        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<SarsComplianceWindow>();
            // The handler is attached before the window is opened so that the scope is disposed
            // whenever the window closes, not when this method returns.
            w.Closed += (_, _) => scope.Dispose();
            OpenWorkspaceWindow(w);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Permission is checked first here, so a user without access never triggers the company
    /// settings query.
    /// </summary>
    private void ShowVatSummaryReport()
    {
        if (!EnsureAnyPermission("VAT Summary", "You do not have permission to access VAT Summary.",
                "reporting.vat_summary", "reporting.general_ledger", "reporting.trial_balance"))
            return;

        if (!IsCompanyVatRegistered())
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<VatSummaryWindow>();
            OpenReportWorkspace(w, ShowAccountingReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Builds its own DbContext from the resolved connection string instead of using DI, and
    /// disposes it when the method exits. Every false result shows its own message box, so callers
    /// just return. Any exception from resolving, connecting or querying becomes a warning and a
    /// false result.
    /// </summary>
    private static bool IsCompanyVatRegistered()
    {
        try
        {
            var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            using var db = new RetailErpDbContext(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options);
            // Ordering by CreatedUtc lets the earliest settings row decide. For example, if the
            // first row has IsVatRegistered false and a later row has true, the result is false.
            // With no rows, FirstOrDefault yields false and control falls through to the
            // not-registered message.
            if (db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).Select(x => x.IsVatRegistered).FirstOrDefault())
                return true;
        }
        catch
        {
            // Returns from inside the catch so a failed lookup never falls through to the
            // not-registered message below.
            MessageBox.Show("Could not verify VAT registration status.\n\nVAT reports are unavailable until company settings can be loaded.",
                "VAT Status Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Reached only when the query returned false, either because the flag is off or because no
        // settings row exists.
        MessageBox.Show(
            "This company is not registered for VAT.\n\nThe VAT201 report is only available to VAT-registered businesses.\n\nTo enable, go to Setup → Company Setup and tick 'VAT Registered'.",
            "Not VAT Registered", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Requires the creditor balances code alone, with no general ledger alternative.
    /// </summary>
    private void ShowSupplierAccountsPayableAgingReport()
    {
        if (!EnsurePermission("Supplier Aging", "You do not have permission to access Supplier Aging.",
                "reporting.creditor_balances"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<SupplierAgeAnalysisWindow>();
            OpenReportWorkspace(w, ShowSupplierReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Requires the debtor statements code alone and opens under the debtor reports flyout.
    /// </summary>
    private void ShowCustomerAccountsReceivableAgingReport()
    {
        if (!EnsurePermission("Customer Aging", "You do not have permission to access Customer Aging.",
                "reporting.debtor_statements"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<DebtorAgeAnalysisWindow>();
            OpenReportWorkspace(w, ShowDebtorReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Access is granted through debtor or general ledger codes, and the window opens under the
    /// sales reports flyout.
    /// </summary>
    private void ShowSalesRegisterReport()
    {
        if (!EnsureAnyPermission("Sales Register", "You do not have permission to access Sales Register.",
                "reporting.debtor_statements", "reporting.general_ledger"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<SalesRegisterWindow>();
            OpenReportWorkspace(w, ShowSalesReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Shares its permission codes and flyout with the supplier statement and SRV register.
    /// </summary>
    private void ShowPurchaseRegisterReport()
    {
        if (!EnsureAnyPermission("Purchase Register", "You do not have permission to access the Purchase Register.",
                "reporting.creditor_balances", "reporting.general_ledger"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<PurchaseRegisterWindow>();
            OpenReportWorkspace(w, ShowSupplierReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// Uses the same permission codes and supplier flyout as the purchase register.
    /// </summary>
    private void ShowSrvRegister()
    {
        if (!EnsureAnyPermission("SRV Register", "You do not have permission to access the SRV Register.",
                "reporting.creditor_balances", "reporting.general_ledger"))
            return;

        var scope = App.Services.CreateScope();
        try
        {
            var w = scope.ServiceProvider.GetRequiredService<SrvRegisterWindow>();
            OpenReportWorkspace(w, ShowSupplierReportsSecondaryFlyout, scope);
        }
        catch { scope.Dispose(); throw; }
    }

    /// <summary>
    /// No DI scope is created here. The window is built by the lambda passed to
    /// OpenWorkspaceWindowSingleInstance rather than being constructed in this method.
    /// CollapseToFlyout runs before the window opens.
    /// </summary>
    private void ShowBankReconciliation()
    {
        if (!EnsurePermission("Bank Reconciliation", "You do not have permission to access Bank Reconciliation.", "ledger.bank_reconciliation"))
            return;

        CollapseToFlyout();
        OpenWorkspaceWindowSingleInstance<BankReconciliationWindow>(
            () => new BankReconciliationWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });
    }

    /// <summary>
    /// Gated by the same bank reconciliation code as ShowBankReconciliation.
    /// </summary>
    private void ShowPaymentTieOut()
    {
        if (!EnsurePermission("Payment Tie-Out", "You do not have permission to access Payment Tie-Out.", "ledger.bank_reconciliation"))
            return;

        CollapseToFlyout();
        OpenWorkspaceWindowSingleInstance<PaymentTieOutWindow>(
            () => new PaymentTieOutWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            });
    }

    /// <summary>
    /// A new dialog is built on every call, with Owner set explicitly. Unlike the reconciliation
    /// windows, it goes through OpenWorkspaceWindow, not the single-instance helper.
    /// </summary>
    private void ShowBankTransfer()
    {
        if (!EnsurePermission("Bank Transfers", "You do not have permission to post bank transfers.", "ledger.bank_transfers"))
            return;

        CollapseToFlyout();
        var dlg = new BankTransferDialog
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        OpenWorkspaceWindow(dlg);
    }

    /// <summary>
    /// No permission check is made here. The window comes from App.QuotationWindowFactory, with
    /// this window passed as its owner argument.
    /// </summary>
    private void ShowQuotationWindow()
    {
        var projectWindow = App.QuotationWindowFactory(this);
        OpenFlyoutWorkspace(projectWindow, OpenQuotationSecondaryFlyout);
    }

    /// <summary>
    /// Needs the sales order entry code. The import dialog runs modally, and a quotation window is
    /// created only when the dialog returns true with at least one result line.
    /// </summary>
    private async void ShowImportSupplierQuote()
    {
        if (!EnsurePermission("Import Supplier Quote", "You do not have permission to create quotations.", "sales.enter_order"))
            return;

        try
        {
            var dlg = new RetailERP.Presentation.BackOffice.Views.Sales.ImportSupplierQuoteWindow
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returns a nullable bool, so both false and null count as a cancel.
            var ok = dlg.ShowDialog();
            if (ok != true || dlg.ResultLines == null || dlg.ResultLines.Count == 0)
                return;

            // The quotation window is placed in the workspace before the imported lines are
            // applied, so the lines are loaded into a window that is already open.
            var quotationWindow = App.QuotationWindowFactory(this);
            OpenFlyoutWorkspace(quotationWindow, OpenQuotationSecondaryFlyout);
            await quotationWindow.ApplySupplierQuoteImportAsync(dlg.ResultLines);

        }
        catch (Exception ex)
        {
            // As an async void method, this method would let any unhandled exception escape to the
            // dispatcher, so the full exception text is shown here instead.
            MessageBox.Show(ex.ToString(), "Import Supplier Quote", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Has the same flow as ShowListQuotationWindow apart from the picker and error titles. Both
    /// load the picked record by QuotationId after the window is placed.
    /// </summary>
    private async void ShowAmendQuotationWindow()
    {
        try
        {
            var picked = await PickQuotationAsync("Amend Quotation");
            if (picked is null) return;

            var window = App.QuotationWindowFactory(this);
            OpenFlyoutWorkspace(window, OpenQuotationSecondaryFlyout);
            await window.LoadQuotationByIdAsync(picked.QuotationId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Amend Quotation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A null pick means the picker was dismissed, and nothing is opened.
    /// </summary>
    private async void ShowListQuotationWindow()
    {
        try
        {
            var picked = await PickQuotationAsync("List Quotation");
            if (picked is null) return;

            var window = App.QuotationWindowFactory(this);
            OpenFlyoutWorkspace(window, OpenQuotationSecondaryFlyout);
            await window.LoadQuotationByIdAsync(picked.QuotationId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "List Quotation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The flow is: access check, picker, Yes/No confirmation, then a fresh load by Id and a Status
    /// update.
    /// </summary>
    private async void ShowCancelQuotation()
    {
        if (!EnsureCancelSalesDocumentAccess("Quotation"))
            return;

        try
        {
            var picked = await PickQuotationAsync("Cancel Quotation");
            if (picked is null) return;

            if (MessageBox.Show(
                    $"Mark quotation {picked.QuotationNumber} as Cancelled?",
                    "Cancel Quotation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // A new context is created for this action, and await using disposes it at method
            // exit, including on the early returns below.
            var cs = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;

            await using var db = new RetailErpDbContext(options);
            // The quotation is reloaded by Id rather than using the picked summary. A null result
            // means no row with that Id exists at save time.
            var entity = await db.Quotations.FirstOrDefaultAsync(q => q.Id == picked.QuotationId);
            if (entity is null)
            {
                MessageBox.Show("The selected quotation could not be found.", "Cancel Quotation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            entity.Status = "Cancelled";
            await db.SaveChangesAsync();

            MessageBox.Show(
                $"Quotation {entity.QuotationNumber} marked as Cancelled.",
                "Cancel Quotation", MessageBoxButton.OK, MessageBoxImage.Information);
            // Reopens the quotation flyout after a successful update.
            OpenQuotationSecondaryFlyout();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Cancel Quotation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Follows the same load-and-update flow as ShowCancelQuotation, but refuses quotations from
    /// the current month before asking for confirmation.
    /// </summary>
    private async void ShowCleanQuotation()
    {
        if (!EnsureCleanSalesDocumentAccess("Quotation"))
            return;

        try
        {
            var picked = await PickQuotationAsync("Clean Quotation");
            if (picked is null) return;

            var cs = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;

            await using var db = new RetailErpDbContext(options);
            var entity = await db.Quotations.FirstOrDefaultAsync(q => q.Id == picked.QuotationId);
            if (entity is null)
            {
                MessageBox.Show("The selected quotation could not be found.", "Clean Quotation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only allow cleaning of previous periods (not the current running period)
            var createdAt = entity.CreatedUtc.ToLocalTime();
            // CreatedUtc is converted to local time and compared with the local calendar month and
            // year. A quotation from the same month and year as today is refused. One from the
            // previous month, or from the same month of an earlier year, passes.
            var runningMonth = createdAt.Year == DateTime.Now.Year && createdAt.Month == DateTime.Now.Month;
            if (runningMonth)
            {
                MessageBox.Show(
                    "Clean Quotation is only allowed for previous periods. The selected quotation is in the running period.",
                    "Clean Quotation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Confirmation is asked only after the period rule has passed, so the user is never
            // prompted about a quotation that cannot be cleaned.
            if (MessageBox.Show(
                    $"Mark quotation {entity.QuotationNumber} as Cleaned?\n\nOnly previous periods may be cleaned.",
                    "Clean Quotation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            entity.Status = "Cleaned";
            await db.SaveChangesAsync();

            MessageBox.Show(
                $"Quotation {entity.QuotationNumber} marked as Cleaned.",
                "Clean Quotation", MessageBoxButton.OK, MessageBoxImage.Information);
            OpenQuotationSecondaryFlyout();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Clean Quotation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens a quotation window, runs the conversion flow inside it, and then closes it. If the
    /// conversion throws, Close is skipped and the window stays open while the error is shown.
    /// </summary>
    private async void ShowConvertQuotationToSalesOrder()
    {
        try
        {
            var quotationWindow = App.QuotationWindowFactory(this);
            OpenFlyoutWorkspace(quotationWindow, OpenQuotationSecondaryFlyout);
            await OpenQuotationConvertInWindowAsync(quotationWindow);
            quotationWindow.Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Convert to Sales Order", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The third argument, "Proforma Invoices", is passed along with the factory lambda to the
    /// single-instance helper.
    /// </summary>
    private void ShowProformaInvoiceWindow()
    {
        OpenWorkspaceWindowSingleInstance<RetailERP.Presentation.BackOffice.Views.Sales.ProformaInvoiceWindow>(
            () => new RetailERP.Presentation.BackOffice.Views.Sales.ProformaInvoiceWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            },
            "Proforma Invoices");
    }

    /// <summary>
    /// Opens or reuses the proforma window and then starts the quotation picker inside it. The
    /// picker is started by a dispatcher callback rather than directly.
    /// </summary>
    private void ShowConvertQuotationToProforma()
    {
        OpenWorkspaceWindowSingleInstance<RetailERP.Presentation.BackOffice.Views.Sales.ProformaInvoiceWindow>(
            () => new RetailERP.Presentation.BackOffice.Views.Sales.ProformaInvoiceWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            },
            "Proforma Invoices");
        // Defer the picker until the Proforma window content is rendered
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(async () =>
        {
            // The async lambda is converted to Action and so behaves as async void. Its own
            // try/catch keeps exceptions from reaching the dispatcher.
            try
            {
                // Searches every application window for a ProformaInvoiceWindow that has finished
                // loading. If none has loaded by the time this runs, the callback returns without
                // starting the conversion.
                var proformaWindow = System.Windows.Application.Current.Windows
                    .OfType<RetailERP.Presentation.BackOffice.Views.Sales.ProformaInvoiceWindow>()
                    .FirstOrDefault(w => w.IsLoaded);
                if (proformaWindow is null)
                    return;

                await proformaWindow.StartConvertFromQuotationAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Convert Quotation to Proforma", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }));
    }

    /// <summary>
    /// Only opens the proforma window and shows instructions. The actual conversion is started by
    /// the user from that window.
    /// </summary>
    private void ShowConvertProformaToInvoice()
    {
        OpenWorkspaceWindowSingleInstance<RetailERP.Presentation.BackOffice.Views.Sales.ProformaInvoiceWindow>(
            () => new RetailERP.Presentation.BackOffice.Views.Sales.ProformaInvoiceWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            },
            "Proforma Invoices");
        // Passing this as the owner keeps the instructions centred over, and modal to, the main
        // window.
        MessageBox.Show(this,
            "Select an Open proforma in the list and click Convert to Invoice.\n\n" +
            "The Invoice screen opens with the proforma lines loaded — no Sales Order is required. " +
            "Accept the invoice to post.",
            "Convert Proforma to Invoice",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// No permission check is made here. The window comes from App.SalesOrderWindowFactory and
    /// opens under the sales order flyout.
    /// </summary>
    private void ShowSalesOrderWindow()
    {
        var projectWindow = App.SalesOrderWindowFactory(this);
        OpenFlyoutWorkspace(projectWindow, OpenSalesOrderSecondaryFlyout);
    }

    /// <summary>
    /// Unlike the quotation actions, the picked record is loaded by SalesOrderNumber through
    /// LoadSalesOrderIntoWindowAsync, after the window has been placed in the workspace.
    /// </summary>
    private async void ShowAmendSalesOrderWindow()
    {
        try
        {
            var picked = await PickSalesOrderAsync("Amend Sales Order");
            if (picked is null) return;

            var window = App.SalesOrderWindowFactory(this);
            OpenFlyoutWorkspace(window, OpenSalesOrderSecondaryFlyout);
            await LoadSalesOrderIntoWindowAsync(window, picked.SalesOrderNumber);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Amend Sales Order", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Has the same flow as ShowAmendSalesOrderWindow apart from the picker and error titles.
    /// </summary>
    private async void ShowListSalesOrderWindow()
    {
        try
        {
            var picked = await PickSalesOrderAsync("List Sales Order");
            if (picked is null) return;

            var window = App.SalesOrderWindowFactory(this);
            OpenFlyoutWorkspace(window, OpenSalesOrderSecondaryFlyout);
            await LoadSalesOrderIntoWindowAsync(window, picked.SalesOrderNumber);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "List Sales Order", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
