/*
 * Menu actions for sales orders and invoices: cancelling or cleaning sales orders, amending,
 * listing or cleaning invoices, and opening the invoice and reprint windows. Most database actions
 * follow one path: an access check, a picker that loads result rows and shows a modal results
 * dialog, a fresh RetailErpDbContext for a single lookup, any guards and a confirmation, then a
 * status change and a return to the matching secondary flyout. The pickers return null when
 * nothing is available or the dialog is dismissed, and callers treat that as a quiet stop.
 * Workspace windows go through OpenFlyoutWorkspace with a callback naming the flyout to return to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Views.Sales;

namespace RetailERP.Presentation.BackOffice
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void so it can be called like an event handler; because nothing awaits it, every
        /// failure inside the try ends in the error box below.
        /// </summary>
        private async void ShowCancelSalesOrder()
        {
            if (!EnsureCancelSalesDocumentAccess("Sales Order")) return;
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which every later
                // MessageBox call and flyout change needs.
                var selected = await PickSalesOrderAsync("Cancel Sales Order").ConfigureAwait(true);
                if (selected == null) return;

                // The confirmation uses the picked row's number and comes before any database
                // work, so answering No costs no query.
                if (MessageBox.Show(
                        $"Mark sales order {selected.SalesOrderNumber} as Cancelled?",
                        "Cancel Sales Order",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                var connectionString = ResolveConnectionString();
                // Each action builds its own options and context; await using disposes the context
                // when the try block exits, including on the early returns.
                var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;
                await using var db = new RetailErpDbContext(options);
                // The picked row is only a display row, so the entity is reloaded by id for
                // tracking; it can be gone if the record was deleted after the rows were loaded.
                var entity = await db.SalesOrders.FirstOrDefaultAsync(q => q.Id == selected.SalesOrderId).ConfigureAwait(true);
                if (entity == null)
                {
                    MessageBox.Show("The selected sales order could not be found.", "Cancel Sales Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The entity is tracked, so SaveChangesAsync writes only this changed status.
                entity.Status = "Cancelled";
                await db.SaveChangesAsync().ConfigureAwait(true);
                MessageBox.Show($"Sales Order {entity.SalesOrderNumber} marked as Cancelled.", "Cancel Sales Order", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reached only after a successful save; cancelled or failed runs stay where they
                // are.
                OpenSalesOrderSecondaryFlyout();
            }
            catch (Exception ex)
            {
                // Catches every exception, because an exception escaping an async void method is
                // raised on the dispatcher rather than returned to a caller.
                MessageBox.Show(ex.ToString(), "Cancel Sales Order", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ShowCleanSalesOrder()
        {
            // Same flow as cancelling, but the period check below needs the loaded entity, so the
            // confirmation comes after the lookup.
            if (!EnsureCleanSalesDocumentAccess("Sales Order")) return;
            try
            {
                var selected = await PickSalesOrderAsync("Clean Sales Order").ConfigureAwait(true);
                if (selected == null) return;

                var connectionString = ResolveConnectionString();
                var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;
                await using var db = new RetailErpDbContext(options);
                var entity = await db.SalesOrders.FirstOrDefaultAsync(q => q.Id == selected.SalesOrderId).ConfigureAwait(true);
                if (entity == null)
                {
                    MessageBox.Show("The selected sales order could not be found.", "Clean Sales Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The running period is the current local year and month. An order created in
                // month 3 is blocked while today is also in month 3 of that year; month 2 of this
                // year, or month 3 of last year, passes because both parts must match. A later
                // month also passes.
                if (entity.CreatedUtc.ToLocalTime().Year == DateTime.Now.Year
                    && entity.CreatedUtc.ToLocalTime().Month == DateTime.Now.Month)
                {
                    MessageBox.Show(
                        "Clean Sales Order is only allowed for previous periods. The selected sales order is in the running period.",
                        "Clean Sales Order",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Shown only after the period check, using the number from the reloaded entity.
                if (MessageBox.Show(
                        $"Mark sales order {entity.SalesOrderNumber} as Cleaned?\n\nOnly previous periods may be cleaned.",
                        "Clean Sales Order",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                entity.Status = "Cleaned";
                await db.SaveChangesAsync().ConfigureAwait(true);
                MessageBox.Show($"Sales Order {entity.SalesOrderNumber} marked as Cleaned.", "Clean Sales Order", MessageBoxButton.OK, MessageBoxImage.Information);
                OpenSalesOrderSecondaryFlyout();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Clean Sales Order", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns null when there are no rows, after an information box, or when the dialog is not
        /// accepted or has no selected id; otherwise the row whose id matches, which is still null
        /// if no loaded row matches.
        /// </summary>
        private async Task<QuotationResultsDialog.QuotationResultRow?> PickQuotationAsync(string title)
        {
            var rows = await LoadQuotationResultRowsAsync().ConfigureAwait(true);
            if (rows.Count == 0)
            {
                MessageBox.Show("No quotations were found.", title, MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            var dlg = new QuotationResultsDialog(rows)
            {
                Owner = this,
                Title = title,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The type pattern rejects a null id and binds the Guid in one test.
            if (dlg.ShowDialog() != true || dlg.SelectedQuotationId is not Guid quotationId)
                return null;

            return rows.FirstOrDefault(x => x.QuotationId == quotationId);
        }

        /// <summary>
        /// Same pattern as the quotation picker, over sales order rows and SelectedSalesOrderId.
        /// </summary>
        private async Task<SalesOrderResultsDialog.SalesOrderResultRow?> PickSalesOrderAsync(string title)
        {
            var rows = await LoadSalesOrderResultRowsAsync().ConfigureAwait(true);
            if (rows.Count == 0)
            {
                MessageBox.Show("No sales orders were found.", title, MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            var dlg = new MainWindow.SalesOrderResultsDialog(rows)
            {
                Owner = this,
                Title = title,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dlg.ShowDialog() != true || dlg.SelectedSalesOrderId is not Guid salesOrderId)
                return null;

            return rows.FirstOrDefault(x => x.SalesOrderId == salesOrderId);
        }

        /// <summary>
        /// Same pattern again for invoices, folded into a single conditional expression.
        /// </summary>
        private async Task<InvoiceResultsDialog.InvoiceResultRow?> PickInvoiceAsync(string title)
        {
            var rows = await LoadInvoiceResultRowsAsync().ConfigureAwait(true);
            if (rows.Count == 0)
            {
                MessageBox.Show("No invoices were found.", title, MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            var dlg = new InvoiceResultsDialog(rows)
            {
                Owner = this,
                Title = title,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            return dlg.ShowDialog() != true || dlg.SelectedInvoiceId is not Guid invoiceId
                ? null
                : rows.FirstOrDefault(x => x.InvoiceId == invoiceId);
        }

        /// <summary>
        /// No conversion happens here: it only opens the invoice window and tells the user to
        /// import the sales order from there; closing returns to the sales order flyout.
        /// </summary>
        private void ShowConvertSalesOrderToInvoice()
        {
            try
            {
                var win = App.InvoiceWindowFactory(this);
                OpenFlyoutWorkspace(win, OpenSalesOrderSecondaryFlyout);
                MessageBox.Show(
                    "Invoice window opened.\n\nUse Import Sales Order inside Invoice to continue.",
                    "Convert to Invoice",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Convert to Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the same invoice window as conversion, but closing returns to the invoice flyout;
        /// there is no try block, so failures are not caught here.
        /// </summary>
        private void ShowInvoiceWindow()
        {
            var win = App.InvoiceWindowFactory(this);
            OpenFlyoutWorkspace(win, OpenInvoiceSecondaryFlyout);
        }

        private void ShowReprintDocumentWindow()
        {
            // Null cannot convert to the enum type, so this call can only resolve to the nullable
            // overload, opening with no preset kind.
            ShowReprintDocumentWindow(null);
        }

        private void ShowReprintDocumentWindow(global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow.DocumentKind kind)
        {
            // The cast is required: passing the non-nullable kind unchanged would resolve to this
            // overload again and recurse without end.
            ShowReprintDocumentWindow((global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow.DocumentKind?)kind);
        }

        private void ShowReprintDocumentWindow(global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow.DocumentKind? initialKind)
        {
            // Holding any one of the four listed permissions is enough to continue.
            if (!EnsureAnyPermission(
                    "Reprint Document",
                    "You do not have permission to reprint sales documents.",
                    "sales.list_orders",
                    "sales.enter_order",
                    "sales.amend_order",
                    "sales.credit_note"))
                return;
            // Picks where closing the reprint window returns to; credit notes share the invoice
            // flyout, and a null or unlisted kind falls back to clicking the Sales menu.
            Action closeFlyout = initialKind switch
            {
                global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow.DocumentKind.Quotation => OpenQuotationSecondaryFlyout,
                global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow.DocumentKind.SalesOrder => OpenSalesOrderSecondaryFlyout,
                global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow.DocumentKind.Invoice => OpenInvoiceSecondaryFlyout,
                global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow.DocumentKind.CreditNote => OpenInvoiceSecondaryFlyout,
                _ => () => MenuSales_Click(MenuSales, new RoutedEventArgs())
            };

            // The window receives the nullable kind, so it may start with no document type chosen.
            var win = new global::RetailERP.Presentation.BackOffice.Views.Sales.ReprintDocumentWindow(initialKind)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Opened as a workspace, with closeFlyout as the return step.
            OpenFlyoutWorkspace(win, closeFlyout);
        }

        private async void ShowAmendInvoiceWindow()
        {
            try
            {
                // Unlike the cancel and clean actions, the permission check sits inside the try,
                // so its failures also reach the error box.
                if (!EnsurePermission("Amend Invoice", "You do not have permission to amend invoices.", "sales.amend_order")) return;
                var selected = await PickInvoiceAsync("Amend Invoice").ConfigureAwait(true);
                if (selected == null) return;

                var connectionString = ResolveConnectionString();
                var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;
                await using var db = new RetailErpDbContext(options);

                // AsNoTracking fits because this action only reads the invoice; nothing is saved
                // here.
                var invoice = await db.Invoices.AsNoTracking()
                    .FirstOrDefaultAsync(i => i.Id == selected.InvoiceId)
                    .ConfigureAwait(true);

                if (invoice == null)
                {
                    MessageBox.Show("The selected invoice could not be found.", "Amend Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The status test needs no query, so it runs before the database posting check;
                // either one stops the amendment.
                if (RetailERP.Application.Sales.InvoicePostingQueries.IsTerminalStatus(invoice.Status))
                {
                    MessageBox.Show(
                        "This invoice is closed and cannot be amended. Use Credit Note to reverse a posted sale.",
                        "Amend Invoice",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Posting is decided from the invoice id, customer id and invoice number together.
                if (await RetailERP.Infrastructure.Persistence.InvoicePostingHelper.IsPostedAsync(
                        db, invoice.Id, invoice.CustomerId, invoice.InvoiceNumber).ConfigureAwait(true))
                {
                    MessageBox.Show(
                        "This invoice has already been posted to stock and accounts. It cannot be amended directly — use Credit Note to reverse the sale.",
                        "Amend Invoice",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The window is shown first and then filled by invoice number, not by id.
                var win = App.InvoiceWindowFactory(this);
                OpenFlyoutWorkspace(win, OpenInvoiceSecondaryFlyout);
                await LoadInvoiceIntoWindowAsync(win, selected.InvoiceNumber).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Amend Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Read-only path: pick an invoice, open the invoice window and load it, with no checks and
        /// nothing written here.
        /// </summary>
        private async void ShowListInvoiceWindow()
        {
            try
            {
                var selected = await PickInvoiceAsync("List Invoice").ConfigureAwait(true);
                if (selected == null) return;

                var win = App.InvoiceWindowFactory(this);
                OpenFlyoutWorkspace(win, OpenInvoiceSecondaryFlyout);
                await LoadInvoiceIntoWindowAsync(win, selected.InvoiceNumber).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "List Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ShowCleanInvoice()
        {
            // Guards run in a fixed order: access, posting status, then period, then confirmation,
            // so posted invoices are refused whatever their date.
            if (!EnsureCleanSalesDocumentAccess("Invoice")) return;
            try
            {
                var selected = await PickInvoiceAsync("Clean Invoice").ConfigureAwait(true);
                if (selected == null) return;

                var connectionString = ResolveConnectionString();
                var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connectionString).Options;
                await using var db = new RetailErpDbContext(options);
                // Tracked query, because the status and modified time are written back below.
                var entity = await db.Invoices.FirstOrDefaultAsync(q => q.Id == selected.InvoiceId).ConfigureAwait(true);
                if (entity == null)
                {
                    MessageBox.Show("The selected invoice could not be found.", "Clean Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (await RetailERP.Infrastructure.Persistence.InvoicePostingHelper.IsPostedAsync(
                        db, entity.Id, entity.CustomerId, entity.InvoiceNumber).ConfigureAwait(true))
                {
                    MessageBox.Show(
                        "Posted invoices cannot be cleaned. Use Credit Note to reverse the sale first.",
                        "Clean Invoice",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Same year-and-month test as for sales orders, but applied to InvoiceDate rather
                // than the creation time.
                if (entity.InvoiceDate.ToLocalTime().Year == DateTime.Now.Year
                    && entity.InvoiceDate.ToLocalTime().Month == DateTime.Now.Month)
                {
                    MessageBox.Show(
                        "Clean Invoice is only allowed for previous periods. The selected invoice is in the running period.",
                        "Clean Invoice",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (MessageBox.Show(
                        $"Mark invoice {entity.InvoiceNumber} as Cleaned?\n\nOnly previous periods may be cleaned.",
                        "Clean Invoice",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                entity.Status = "Cleaned";
                // Unlike the sales order actions, the modified time is stamped here together with
                // the status.
                entity.ModifiedOnUtc = DateTime.UtcNow;
                await db.SaveChangesAsync().ConfigureAwait(true);
                MessageBox.Show($"Invoice {entity.InvoiceNumber} marked as Cleaned.", "Clean Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                // Return to the invoice flyout only after the save succeeds.
                OpenInvoiceSecondaryFlyout();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Clean Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
