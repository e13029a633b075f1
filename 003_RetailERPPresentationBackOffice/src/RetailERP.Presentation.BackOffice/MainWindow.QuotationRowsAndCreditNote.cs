/*
 * Quotation result rows for a dialog are read from the database, and the credit note flow starts
 * from a picked invoice. Each method builds its own short-lived no-tracking context from the
 * resolved connection string. Quotations are loaded first, then their customers in one batch
 * query, and the two are joined in memory through a dictionary. The credit note handler checks
 * access, an invoice pick, the stored invoice's status and its posted state in that order,
 * stopping with a message at the first failure, before it opens the credit note window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Sales;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Views.Sales;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns at most the 500 newest quotations by creation time, each joined to its customer.
    /// </summary>
    internal static async Task<List<QuotationResultsDialog.QuotationResultRow>> LoadQuotationResultRowsAsync()
    {
        var connectionString = ResolveConnectionString();
        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        await using var context = new RetailErpDbContext(options);
        var quotations = await context.Quotations
            .AsNoTracking()
            .OrderByDescending(q => q.CreatedUtc)
            .Take(500)
            .ToListAsync()
            .ConfigureAwait(false);

        // With no quotations, the customer query is skipped entirely.
        if (quotations.Count == 0)
        {
            return new List<QuotationResultsDialog.QuotationResultRow>();
        }

        // Distinct ids keep the IN list small when many quotations share one customer.
        var customerIds = quotations.Select(q => q.CustomerId).Distinct().ToList();
        var customers = await context.Customers
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToListAsync()
            .ConfigureAwait(false);
        var customerLookup = customers.ToDictionary(c => c.Id, c => c);

        // The rows are sorted again on the formatted date text, which orders like the date because
        // of its fixed yyyy-MM-dd form; quotations from the same local day are then ordered by
        // number, not by time.
        return quotations
            .Select(q => ToQuotationResultRow(q, customerLookup))
            .OrderByDescending(x => x.QuotationDateText, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(x => x.QuotationNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static QuotationResultsDialog.QuotationResultRow ToQuotationResultRow(
        QuotationEntity quotation,
        Dictionary<Guid, CustomerEntity> customerLookup)
    {
        // A quotation whose customer is not found still yields a row, with empty name and code.
        customerLookup.TryGetValue(quotation.CustomerId, out var customer);

        return new QuotationResultsDialog.QuotationResultRow
        {
            QuotationId = quotation.Id,
            QuotationNumber = quotation.QuotationNumber ?? string.Empty,
            QuotationDateText = quotation.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            CustomerName = customer?.DisplayName ?? string.Empty,
            CustomerCode = customer?.CustomerCode ?? string.Empty,
            Reference = quotation.Reference ?? string.Empty
        };
    }

    /// <summary>
    /// This async void handler keeps its work inside try so that failures show a message box and do
    /// not escape the event.
    /// </summary>
    private async void OnNewCreditNote(object sender, EventArgs e)
    {
        if (!EnsureCreditNoteAccess())
        {
            return;
        }

        try
        {
            // A null pick ends the flow without any message.
            var selected = await PickInvoiceAsync("Credit Note");
            if (selected is null)
            {
                return;
            }

            var connectionString = ResolveConnectionString();
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var context = new RetailErpDbContext(options);
            // The invoice is read again by id so the checks below use the stored status and
            // number.
            var invoice = await context.Invoices
                .AsNoTracking()
                .FirstOrDefaultAsync(i => i.Id == selected.InvoiceId);

            if (invoice is null)
            {
                MessageBox.Show("The selected invoice could not be found.", "Credit Note", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Invoices in a terminal status are refused a further credit note.
            if (InvoicePostingQueries.IsTerminalStatus(invoice.Status))
            {
                MessageBox.Show(
                    $"Invoice {invoice.InvoiceNumber} is already {invoice.Status} and cannot be credited again.",
                    "Credit Note",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Only posted invoices can be credited; unposted ones are sent back for amendment.
            var posted = await InvoicePostingHelper.IsPostedAsync(
                context,
                invoice.Id,
                invoice.CustomerId,
                invoice.InvoiceNumber);
            if (!posted)
            {
                MessageBox.Show(
                    "This invoice has not been posted yet. Amend it directly instead of posting a credit note.",
                    "Credit Note",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var user = ResolveCurrentUserContext();
            // Without a resolved user, an empty user id is passed.
            var window = new CustomerCreditNoteWindow(
                currentUserId: user?.UserId.ToString() ?? string.Empty,
                invoiceId: invoice.Id)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog blocks until the window closes; the flyout opens afterwards whatever the
            // outcome.
            window.ShowDialog();
            OpenInvoiceSecondaryFlyout();
        }
        catch (Exception ex)
        {
            // The full exception text, stack trace included, is shown to the user.
            MessageBox.Show(ex.ToString(), "Credit Note", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
