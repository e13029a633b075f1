/*
 * Turns stored sales documents and customer receipts into WPF fixed documents and sends them
 * through a preview window and then the system print dialog. Each public entry point opens its own
 * short-lived database context and reads the header, its lines and the customer without change
 * tracking. It then gets company settings from LoadCompanyAsync, which tries Entity Framework,
 * then a raw SQLite query, then an empty settings record, so missing settings do not stop
 * printing. Because database awaits use ConfigureAwait(false), all document building and dialogs
 * are sent back to the application dispatcher. The sales document paths also give the preview a
 * delegate that rebuilds the same data for the PDF builder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

/// <summary>
/// Loads data from the database and prints sales documents through a print preview.
/// Company header comes from CompanySettings; lines are stored VAT-inclusive.
/// </summary>
namespace RetailERP.Presentation.BackOffice.Printing
{
    /// <summary>
    /// Stateless static class with no fields: each call resolves its own connection string and
    /// contexts, so concurrent calls share nothing but the application dispatcher.
    /// </summary>
    public static class DocumentPrintService
    {
        /// <summary>
        /// Resolved again on every call rather than cached, so each print uses whatever the
        /// resolver returns at that moment; the base directory of the running executable is passed
        /// as the lookup root.
        /// </summary>
        private static string ConnString() =>
            RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

        /// <summary>
        /// Shared final step for every document type, and it must run on the UI thread because it
        /// creates windows and prints a FixedDocument. pdfFactory is a delegate, not bytes, so any
        /// PDF building happens only if the preview window calls it; receipts pass none.
        /// </summary>
        private static void PrintWithPreview(FixedDocument doc, string jobName, string previewTitle, Func<byte[]>? pdfFactory = null)
        {
            // The suggested PDF file name comes from the sanitised job name plus ".pdf"; setting
            // Owner to the main window keeps the preview modal over it.
            var dlg = new DocumentPrintPreviewWindow(doc, previewTitle, pdfFactory, SanitizeFileName(jobName) + ".pdf")
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            // Printing needs both a true dialog result and PrintRequested; closing the preview or
            // confirming without asking to print ends here, and nothing reaches a printer.
            if (dlg.ShowDialog() != true || !dlg.PrintRequested)
                return;

            // The system print dialog is only shown after the user has chosen to print in the
            // preview, giving them a second chance to cancel or pick a printer.
            var printDlg = new PrintDialog();
            if (printDlg.ShowDialog() != true)
                return;

            // The job name is also the name shown in the print queue; the paginator from the same
            // FixedDocument shown in the preview is what gets printed.
            printDlg.PrintDocument(doc.DocumentPaginator, jobName);
        }

        /// <summary>
        /// Makes a job name usable as a file name by replacing each invalid character with an
        /// underscore; for example "Invoice INV/001" becomes "Invoice INV_001" on Windows, where
        /// '/' is invalid.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            foreach (var invalid in Path.GetInvalidFileNameChars())
                value = value.Replace(invalid, '_');

            // A value that is empty or only spaces after replacement becomes "Document"; otherwise
            // the result is trimmed, so leading or trailing spaces never reach the file name.
            return string.IsNullOrWhiteSpace(value) ? "Document" : value.Trim();
        }

        /// <summary>Print an invoice by its database ID.</summary>
        public static async System.Threading.Tasks.Task PrintInvoiceAsync(Guid invoiceId)
        {
            // The same connection string is used for the document context here and for the
            // separate context or SQLite connection opened inside LoadCompanyAsync.
            var connString = ConnString();

            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connString)
                .Options;

            // The context is disposed when the method ends, after the dispatcher call has
            // finished, because the final await keeps the method running until printing is done.
            await using var db = new RetailErpDbContext(opts);

            // Include brings the invoice lines in the same query; AsNoTracking is enough because
            // the data is only read for printing.
            var invoice = await db.Invoices
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == invoiceId)
                .ConfigureAwait(false);

            // A missing invoice ends the call silently with no message, unlike the credit note and
            // journal receipt paths, which warn the user.
            if (invoice is null) return;

            // The customer may be absent; later code then prints an empty code and name instead of
            // failing.
            var customer = await db.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == invoice.CustomerId)
                .ConfigureAwait(false);

            // Company settings always come back non-null; at worst the empty record, which is not
            // VAT registered and has a zero rate.
            var company = await LoadCompanyAsync(connString).ConfigureAwait(false);
            // The stored rate is a percentage, so 15 becomes 0.15; a company that is not VAT
            // registered, or has a rate of zero or less, gets 0, and then line amounts are only
            // rounded, not converted.
            var vatRate = company.IsVatRegistered && company.StandardVatRate > 0
                ? company.StandardVatRate / 100m
                : 0m;

            // Invoice lines are sorted by LineNumber; null codes and descriptions become empty
            // strings before trimming. Each stored inclusive unit price and line total is
            // converted to exclusive figures.
            var lines = invoice.Lines
                .OrderBy(l => l.LineNumber)
                .Select(l => MapInclLineToPrint(
                    (l.ProductCode ?? string.Empty).Trim(),
                    (l.Description ?? string.Empty).Trim(),
                    l.Quantity,
                    l.UnitPrice,
                    l.LineTotal,
                    vatRate))
                .ToList();

            // Header totals come straight from the invoice record, not from summing the mapped
            // lines. The title depends on VAT registration. Address, VAT number and payment terms
            // are left null, so only the customer code and name are printed.
            var data = new SalesDocumentPrintBuilder.DocumentData(
                DocumentTitle: company.IsVatRegistered ? "TAX/VAT INVOICE" : "INVOICE",
                DocumentNumber: (invoice.InvoiceNumber ?? string.Empty).Trim(),
                DocumentDate: invoice.InvoiceDate.ToLocalTime(),
                RepName: invoice.RepName,
                OrderNumber: invoice.ReferenceNumber,
                PageNumber: 1,
                CustomerCode: (customer?.CustomerCode ?? string.Empty).Trim(),
                CustomerName: (customer?.DisplayName ?? string.Empty).Trim(),
                CustomerAddress: null,
                CustomerPostalCode: null,
                CustomerRef: null,
                CustomerVatNo: null,
                PaymentTerms: null,
                Lines: lines,
                SubtotalExcl: invoice.Subtotal,
                TaxTotal: invoice.TaxTotal,
                GrandTotal: invoice.Total,
                FooterText: company.InvoiceFooterText,
                DocumentNotes: string.IsNullOrWhiteSpace(invoice.Notes) ? null : invoice.Notes.Trim());

            // The job name carries the untrimmed invoice number; SanitizeFileName later trims it
            // and replaces invalid characters for the PDF file name.
            var jobName = $"Silica Accounts Lite Invoice {invoice.InvoiceNumber}";
            // After ConfigureAwait(false) this code may be on a thread-pool thread, so building
            // the FixedDocument and opening windows must be sent to the WPF dispatcher; awaiting
            // it keeps this method running until the user finishes.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The print document is built at once on the UI thread, but the PDF lambda only
                // captures company and data, so ToPdfData and the PDF build run only if the
                // preview calls the factory.
                PrintWithPreview(SalesDocumentPrintBuilder.Build(company, data), jobName, jobName,
                    () => SalesDocumentPdfBuilder.Build(company, ToPdfData(data)));
            });
        }

        /// <summary>Print a quotation by its database ID.</summary>
        public static async System.Threading.Tasks.Task PrintQuotationAsync(Guid quotationId)
        {
            var connString = ConnString();

            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connString)
                .Options;

            await using var db = new RetailErpDbContext(opts);

            var quotation = await db.Quotations
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == quotationId)
                .ConfigureAwait(false);

            if (quotation is null) return;

            var customer = await db.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == quotation.CustomerId)
                .ConfigureAwait(false);

            var company = await LoadCompanyAsync(connString).ConfigureAwait(false);
            var vatRate = company.IsVatRegistered && company.StandardVatRate > 0
                ? company.StandardVatRate / 100m
                : 0m;

            // Unlike invoices, quotation lines are used in the order the Include loaded them, with
            // no sort. Sku and Description are trimmed directly, with no null fallback.
            var lines = quotation.Lines
                .Select(l => MapInclLineToPrint(
                    l.Sku.Trim(),
                    l.Description.Trim(),
                    l.Quantity,
                    l.UnitPrice,
                    l.LineTotal,
                    vatRate))
                .ToList();

            // The quotation's creation time stands in as the document date, and its Reference
            // fills the order number field.
            var data = new SalesDocumentPrintBuilder.DocumentData(
                DocumentTitle: "QUOTATION",
                DocumentNumber: quotation.QuotationNumber.Trim(),
                DocumentDate: quotation.CreatedUtc.ToLocalTime(),
                RepName: quotation.RepName,
                OrderNumber: quotation.Reference,
                PageNumber: 1,
                CustomerCode: (customer?.CustomerCode ?? string.Empty).Trim(),
                CustomerName: (customer?.DisplayName ?? string.Empty).Trim(),
                CustomerAddress: null,
                CustomerPostalCode: null,
                CustomerRef: null,
                CustomerVatNo: null,
                PaymentTerms: null,
                Lines: lines,
                SubtotalExcl: quotation.Subtotal,
                TaxTotal: quotation.TaxTotal,
                GrandTotal: quotation.GrandTotal,
                FooterText: company.InvoiceFooterText,
                DocumentNotes: string.IsNullOrWhiteSpace(quotation.Notes) ? null : quotation.Notes.Trim());

            // The job name, preview title and PDF file name all come from this one string.
            var jobName = $"Silica Accounts Lite Quotation {quotation.QuotationNumber}";
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrintWithPreview(SalesDocumentPrintBuilder.Build(company, data), jobName, jobName,
                    () => SalesDocumentPdfBuilder.Build(company, ToPdfData(data)));
            });
        }

        /// <summary>Print a sales order by its database ID.</summary>
        public static async System.Threading.Tasks.Task PrintSalesOrderAsync(Guid salesOrderId)
        {
            var connString = ConnString();

            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connString)
                .Options;

            await using var db = new RetailErpDbContext(opts);

            var order = await db.SalesOrders
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == salesOrderId)
                .ConfigureAwait(false);

            if (order is null) return;

            var customer = await db.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == order.CustomerId)
                .ConfigureAwait(false);

            var company = await LoadCompanyAsync(connString).ConfigureAwait(false);
            var vatRate = company.IsVatRegistered && company.StandardVatRate > 0
                ? company.StandardVatRate / 100m
                : 0m;

            // Same inclusive-to-exclusive mapping as quotations, using the company rate loaded
            // above; lines are not sorted.
            var lines = order.Lines
                .Select(l => MapInclLineToPrint(
                    l.Sku.Trim(),
                    l.Description.Trim(),
                    l.Quantity,
                    l.UnitPrice,
                    l.LineTotal,
                    vatRate))
                .ToList();

            // The date comes from CreatedUtc converted to local time; header totals are passed
            // through unchanged from the order record.
            var data = new SalesDocumentPrintBuilder.DocumentData(
                DocumentTitle: "SALES ORDER",
                DocumentNumber: order.SalesOrderNumber.Trim(),
                DocumentDate: order.CreatedUtc.ToLocalTime(),
                RepName: order.RepName,
                OrderNumber: order.Reference,
                PageNumber: 1,
                CustomerCode: (customer?.CustomerCode ?? string.Empty).Trim(),
                CustomerName: (customer?.DisplayName ?? string.Empty).Trim(),
                CustomerAddress: null,
                CustomerPostalCode: null,
                CustomerRef: null,
                CustomerVatNo: null,
                PaymentTerms: null,
                Lines: lines,
                SubtotalExcl: order.Subtotal,
                TaxTotal: order.TaxTotal,
                GrandTotal: order.GrandTotal,
                FooterText: company.InvoiceFooterText,
                DocumentNotes: string.IsNullOrWhiteSpace(order.Notes) ? null : order.Notes.Trim());

            var jobName = $"Silica Accounts Lite Sales Order {order.SalesOrderNumber}";
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrintWithPreview(SalesDocumentPrintBuilder.Build(company, data), jobName, jobName,
                    () => SalesDocumentPdfBuilder.Build(company, ToPdfData(data)));
            });
        }

        /// <summary>Print a proforma invoice by its database ID.</summary>
        public static async System.Threading.Tasks.Task PrintProformaInvoiceAsync(Guid proformaInvoiceId)
        {
            var connString = ConnString();

            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connString)
                .Options;

            await using var db = new RetailErpDbContext(opts);

            var proforma = await db.ProformaInvoices
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == proformaInvoiceId)
                .ConfigureAwait(false);

            if (proforma is null) return;

            var customer = await db.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == proforma.CustomerId)
                .ConfigureAwait(false);

            var company = await LoadCompanyAsync(connString).ConfigureAwait(false);
            var vatRate = company.IsVatRegistered && company.StandardVatRate > 0
                ? company.StandardVatRate / 100m
                : 0m;

            // Proforma lines follow the same unsorted, trimmed, inclusive-to-exclusive mapping as
            // sales orders.
            var lines = proforma.Lines
                .Select(l => MapInclLineToPrint(
                    l.Sku.Trim(),
                    l.Description.Trim(),
                    l.Quantity,
                    l.UnitPrice,
                    l.LineTotal,
                    vatRate))
                .ToList();

            // Built exactly like the sales order data, but with its own title and number field;
            // the invoice footer text is reused for every sales document type.
            var data = new SalesDocumentPrintBuilder.DocumentData(
                DocumentTitle: "PROFORMA INVOICE",
                DocumentNumber: proforma.ProformaNumber.Trim(),
                DocumentDate: proforma.CreatedUtc.ToLocalTime(),
                RepName: proforma.RepName,
                OrderNumber: proforma.Reference,
                PageNumber: 1,
                CustomerCode: (customer?.CustomerCode ?? string.Empty).Trim(),
                CustomerName: (customer?.DisplayName ?? string.Empty).Trim(),
                CustomerAddress: null,
                CustomerPostalCode: null,
                CustomerRef: null,
                CustomerVatNo: null,
                PaymentTerms: null,
                Lines: lines,
                SubtotalExcl: proforma.Subtotal,
                TaxTotal: proforma.TaxTotal,
                GrandTotal: proforma.GrandTotal,
                FooterText: company.InvoiceFooterText,
                DocumentNotes: string.IsNullOrWhiteSpace(proforma.Notes) ? null : proforma.Notes.Trim());

            var jobName = $"Silica Accounts Lite Proforma Invoice {proforma.ProformaNumber}";
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrintWithPreview(SalesDocumentPrintBuilder.Build(company, data), jobName, jobName,
                    () => SalesDocumentPdfBuilder.Build(company, ToPdfData(data)));
            });
        }

        /// <summary>
        /// Print a customer receipt directly from the supplied receipt details.
        /// </summary>
        public static async System.Threading.Tasks.Task PrintReceiptAsync(
            Guid customerId,
            string customerCode,
            string customerName,
            string receiptReference,
            DateTime receiptDate,
            string paymentMethod,
            decimal totalAmount,
            IReadOnlyList<ReceiptPrintBuilder.AllocationLine> allocations)
        {
            // This overload uses no document query; it only needs the connection string to load
            // company settings, and customerId is never read.
            var connString = ConnString();
            var company = await LoadCompanyAsync(connString).ConfigureAwait(false);

            // Every value is used exactly as supplied, with no trimming or lookup, so the caller's
            // allocations and total are printed unchanged.
            var data = new ReceiptPrintBuilder.ReceiptData(
                ReceiptNumber: receiptReference,
                ReceiptDate: receiptDate,
                PaymentMethod: paymentMethod,
                CustomerCode: customerCode,
                CustomerName: customerName,
                TotalAmount: totalAmount,
                Allocations: allocations);

            var jobName = $"Silica Accounts Lite Receipt {receiptReference}";
            // No PDF factory is passed for receipts, so the preview gets a null pdfFactory.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                PrintWithPreview(ReceiptPrintBuilder.Build(company, data), jobName, jobName));
        }

        /// <summary>
        /// Print a customer receipt by reloading the saved journal entry and its
        /// allocation records from the database.
        /// </summary>
        public static async System.Threading.Tasks.Task PrintReceiptAsync(Guid journalEntryId)
        {
            var connString = ConnString();
            // Same pattern as the other print paths: a separate context that is disposed when the
            // method ends.
            var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connString).Options;
            await using var db = new RetailErpDbContext(opts);

            // Load the journal entry; receipt journal references contain both customer and receipt references.
            var journal = await db.JournalEntries.AsNoTracking()
                .FirstOrDefaultAsync(j => j.Id == journalEntryId).ConfigureAwait(false);
            // A missing journal entry shows a warning on the UI thread and ends the call instead
            // of printing an empty receipt.
            if (journal is null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    MessageBox.Show("Receipt journal entry not found.", "Print Receipt",
                        MessageBoxButton.OK, MessageBoxImage.Warning));
                return;
            }

            // The reference is a pipe-separated list of PREFIX:value tokens; for example
            // "CUS:<guid>|RCPT:R0012|METHOD:EFT" gives the customer id, receipt reference "R0012"
            // and method "EFT".
            var reference = journal.Reference ?? string.Empty;
            var customerId = ExtractGuidFromReference(reference, "CUS:");
            var receiptRef = ExtractValueFromReference(reference, "RCPT:");
            // The fallback to "CASH" applies only when no METHOD: token is found; a token with an
            // empty value gives an empty string, which is kept.
            var method = ExtractValueFromReference(reference, "METHOD:") ?? "CASH";

            // Both the customer id and the receipt reference are needed to find allocations, so
            // either one missing stops the print with a warning.
            if (customerId == Guid.Empty || string.IsNullOrWhiteSpace(receiptRef))
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    MessageBox.Show("Could not parse receipt details from journal reference.",
                        "Print Receipt", MessageBoxButton.OK, MessageBoxImage.Warning));
                return;
            }

            var customer = await db.Customers.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == customerId).ConfigureAwait(false);

            // Allocations are matched on both customer and receipt reference and sorted by invoice
            // number, so the receipt lists invoices in a fixed order.
            var allocations = await db.CustomerReceiptAllocations.AsNoTracking()
                .Where(a => a.CustomerId == customerId && a.ReceiptReference == receiptRef)
                .OrderBy(a => a.InvoiceNumber).ToListAsync().ConfigureAwait(false);

            // The printed total is the journal's total debit, not the sum of the allocation rows.
            var totalAmount = journal.TotalDebit;
            // The outstanding amount shown is rebuilt as paid plus discount; for example 90.00
            // paid with 10.00 discount shows 100.00 outstanding.
            var allocationLines = allocations.Select(a =>
                new ReceiptPrintBuilder.AllocationLine(
                    a.InvoiceNumber, a.ReceiptDateUtc,
                    OutstandingAmount: a.PaidAmount + a.DiscountAmount,
                    PaidAmount: a.PaidAmount, DiscountAmount: a.DiscountAmount)).ToList();

            // Company settings are loaded after all receipt data is read, and in their own context
            // or connection, not the db used above.
            var company = await LoadCompanyAsync(connString).ConfigureAwait(false);

            // The receipt date is the journal entry date converted from UTC to local time; a
            // missing customer prints an empty code and name.
            var data = new ReceiptPrintBuilder.ReceiptData(
                ReceiptNumber: receiptRef,
                ReceiptDate: journal.EntryDateUtc.ToLocalTime(),
                PaymentMethod: method,
                CustomerCode: (customer?.CustomerCode ?? string.Empty).Trim(),
                CustomerName: (customer?.DisplayName ?? string.Empty).Trim(),
                TotalAmount: totalAmount,
                Allocations: allocationLines);

            var jobName = $"Silica Accounts Lite Receipt {receiptRef}";
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                PrintWithPreview(ReceiptPrintBuilder.Build(company, data), jobName, jobName));
        }

        /// <summary>
        /// Returns Guid.Empty when the prefix is absent or its value does not parse, since
        /// Guid.TryParse returns false for null or bad text; callers treat Guid.Empty as "not
        /// found".
        /// </summary>
        private static Guid ExtractGuidFromReference(string reference, string prefix)
        {
            var raw = ExtractValueFromReference(reference, prefix);
            return Guid.TryParse(raw, out var id) ? id : Guid.Empty;
        }

        /// <summary>
        /// Returns the text after the first token whose start matches the prefix, ignoring case; "
        /// rcpt: R1 " matches "RCPT:" and gives "R1". A null, empty or blank reference, or no
        /// match, returns null.
        /// </summary>
        private static string? ExtractValueFromReference(string reference, string prefix)
        {
            if (string.IsNullOrWhiteSpace(reference)) return null;
            foreach (var part in reference.Split('|'))
            {
                var token = part.Trim();
                // Matching is on the whole prefix including the colon, so "CUS:" does not match a
                // token such as "CUSTOMER:x".
                if (token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return token[prefix.Length..].Trim();
            }
            return null;
        }

        /// <summary>Print a credit note by its database ID.</summary>
        public static async System.Threading.Tasks.Task PrintCreditNoteAsync(Guid creditNoteId)
        {
            var connString = ConnString();

            var opts = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connString)
                .Options;

            await using var db = new RetailErpDbContext(opts);

            var creditNote = await db.CustomerCreditNoteHeaders
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == creditNoteId)
                .ConfigureAwait(false);

            // Unlike the invoice path, a missing credit note gives the user a warning before
            // returning.
            if (creditNote is null)
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    MessageBox.Show("Credit note not found.", "Print Credit Note",
                        MessageBoxButton.OK, MessageBoxImage.Warning));
                return;
            }

            var customer = await db.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == creditNote.CustomerId)
                .ConfigureAwait(false);

            // Load the original invoice number via the OriginalInvoiceId FK
            string? originalInvoiceNumber = null;
            // Only when the credit note links to an invoice is a second query run, and it fetches
            // just the number; a dangling link leaves the number null.
            if (creditNote.OriginalInvoiceId.HasValue)
            {
                originalInvoiceNumber = await db.Invoices
                    .AsNoTracking()
                    .Where(i => i.Id == creditNote.OriginalInvoiceId.Value)
                    .Select(i => i.InvoiceNumber)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);
            }

            var company = await LoadCompanyAsync(connString).ConfigureAwait(false);

            // Credit note lines are sorted by description, printed with an empty item code, and
            // their stored unit price and line total go straight to the print line without
            // MapInclLineToPrint.
            var lines = creditNote.Lines
                .OrderBy(l => l.Description)
                .Select(l => new SalesDocumentPrintBuilder.LineItem(
                    ItemCode: string.Empty,
                    Description: (l.Description ?? string.Empty).Trim(),
                    Unit: "EA",
                    Quantity: l.Quantity,
                    UnitPrice: l.UnitPrice,
                    TotalExcl: l.LineTotal))
                .ToList();

            // The original invoice number fills the order number field, and the credit reason
            // becomes the document notes; header totals come from SubTotal, VatAmount and
            // TotalAmount as stored.
            var data = new SalesDocumentPrintBuilder.DocumentData(
                DocumentTitle: company.IsVatRegistered ? "TAX CREDIT NOTE" : "CREDIT NOTE",
                DocumentNumber: creditNote.CreditNoteNumber.Trim(),
                DocumentDate: creditNote.CreditNoteDate.ToLocalTime(),
                RepName: null,
                OrderNumber: originalInvoiceNumber,
                PageNumber: 1,
                CustomerCode: (customer?.CustomerCode ?? string.Empty).Trim(),
                CustomerName: (customer?.DisplayName ?? string.Empty).Trim(),
                CustomerAddress: null,
                CustomerPostalCode: null,
                CustomerRef: null,
                CustomerVatNo: null,
                PaymentTerms: null,
                Lines: lines,
                SubtotalExcl: creditNote.SubTotal,
                TaxTotal: creditNote.VatAmount,
                GrandTotal: creditNote.TotalAmount,
                FooterText: company.InvoiceFooterText,
                DocumentNotes: string.IsNullOrWhiteSpace(creditNote.Reason)
                    ? null
                    : creditNote.Reason.Trim());

            var jobName = $"Silica Accounts Lite Credit Note {creditNote.CreditNoteNumber}";
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                PrintWithPreview(SalesDocumentPrintBuilder.Build(company, data), jobName, jobName,
                    () => SalesDocumentPdfBuilder.Build(company, ToPdfData(data)));
            });
        }

        /// <summary>
        /// Copies the print builder's record field by field into the PDF builder's own record and
        /// line types, so both outputs show the same values; a field added to either DocumentData
        /// must also be added here, in the same position.
        /// </summary>
        private static SalesDocumentPdfBuilder.DocumentData ToPdfData(SalesDocumentPrintBuilder.DocumentData data) =>
            new(
                data.DocumentTitle,
                data.DocumentNumber,
                data.DocumentDate,
                data.RepName,
                data.OrderNumber,
                data.PageNumber,
                data.CustomerCode,
                data.CustomerName,
                data.CustomerAddress,
                data.CustomerPostalCode,
                data.CustomerRef,
                data.CustomerVatNo,
                data.PaymentTerms,
                data.Lines.Select(l => new SalesDocumentPdfBuilder.LineItem(
                        l.ItemCode,
                        l.Description,
                        l.Unit,
                        l.Quantity,
                        l.UnitPrice,
                        l.TotalExcl))
                    .ToList(),
                data.SubtotalExcl,
                data.TaxTotal,
                data.GrandTotal,
                data.FooterText,
                data.DocumentNotes);

        /// <summary>
        /// Turns one stored line into an exclusive print line. The inclusive total and unit price
        /// are each passed through VatMath.Round2, then converted with VatMath.ExclFromIncl only
        /// when the rate is above zero. The unit is always "EA".
        /// </summary>
        private static SalesDocumentPrintBuilder.LineItem MapInclLineToPrint(
            string itemCode,
            string description,
            decimal quantity,
            decimal unitPriceIncl,
            decimal lineTotalIncl,
            decimal vatRateDecimal)
        {
            // The total is rounded before conversion so the exclusive figure comes from the same
            // inclusive amount the document stored.
            var totalIncl = VatMath.Round2(lineTotalIncl);
            // With a zero rate, for a non-VAT company, the rounded inclusive total is used as the
            // exclusive total, so the two are equal.
            var totalExcl = vatRateDecimal > 0 ? VatMath.ExclFromIncl(totalIncl, vatRateDecimal) : totalIncl;
            // The unit price is converted on its own, not taken from the total divided by
            // quantity, so rounding can make unit price times quantity differ slightly from the
            // printed total.
            var unitPriceExcl = vatRateDecimal > 0 ? VatMath.ExclFromIncl(VatMath.Round2(unitPriceIncl), vatRateDecimal) : VatMath.Round2(unitPriceIncl);

            return new SalesDocumentPrintBuilder.LineItem(
                ItemCode: itemCode,
                Description: description,
                Unit: "EA",
                Quantity: quantity,
                UnitPrice: unitPriceExcl,
                TotalExcl: totalExcl);
        }

        // ── Company loader ────────────────────────────────────────────────────
        private static async System.Threading.Tasks.Task<CompanySettingsDto> LoadCompanyAsync(string connString)
        {
            // First attempt: read the settings through Entity Framework; any exception is
            // swallowed and the raw SQLite read below is tried next.
            try
            {
                var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(connString).Options;
                await using var db = new RetailErpDbContext(opts);
                // When more than one settings row exists, the one with the earliest CreatedUtc is
                // used.
                var entity = await db.CompanySettings.AsNoTracking().OrderBy(x => x.CreatedUtc).FirstOrDefaultAsync().ConfigureAwait(false);
                // If the table is empty, this block returns nothing and the SQLite fallback still
                // runs before the empty default.
                if (entity is not null)
                    return new CompanySettingsDto(
                        entity.Id,
                        entity.TradingName ?? string.Empty,
                        entity.CompanyRegistrationNumber,
                        entity.VatNumber,
                        entity.IsVatRegistered,
                        entity.StandardVatRate,
                        entity.ChartTemplateKey ?? string.Empty,
                        entity.Telephone,
                        entity.Email,
                        entity.AddressLine1,
                        entity.AddressLine2,
                        entity.Area,
                        entity.City,
                        entity.Province,
                        entity.PostalCode,
                        entity.BranchName,
                        entity.Notes,
                        entity.CreatedUtc,
                        entity.UpdatedUtc,
                        entity.GlAccountsReceivable ?? string.Empty,
                        entity.GlSalesRevenue ?? string.Empty,
                        entity.GlVatOutput ?? string.Empty,
                        entity.GlVatInput ?? string.Empty,
                        entity.GlAccountsPayable ?? string.Empty,
                        entity.GlInventory ?? string.Empty,
                        entity.GlCostOfGoodsSold ?? string.Empty,
                        entity.BankName,
                        entity.BankAccountNumber,
                        entity.BankReference,
                        entity.InvoicePaymentTerms,
                        entity.InvoiceFooterText,
                        entity.VatCapitalGoodsKeywords,
                        entity.VatImportedServicesKeywords,
                        entity.DwtDividendAccountCodes,
                        entity.It3bInterestAccountCodes,
                        entity.It3cRoyaltyAccountCodes,
                        entity.IntercompanyAccountCodes);
            }
            catch { }

            // Second attempt: read the same columns with plain SQL, without the EF model, and fill
            // the DTO by column name.
            try
            {
                await using var conn = new SqliteConnection(connString);
                await conn.OpenAsync().ConfigureAwait(false);
                await using var cmd = conn.CreateCommand();
                // LIMIT 1 without ORDER BY takes whichever row SQLite returns first, which is not
                // tied to CreatedUtc as the EF query is.
                cmd.CommandText = @"
SELECT
    TradingName, CompanyRegistrationNumber, VatNumber, IsVatRegistered, StandardVatRate,
    ChartTemplateKey, Telephone, Email,
    AddressLine1, AddressLine2, Area, City, Province, PostalCode,
    BranchName, Notes, CreatedUtc, UpdatedUtc,
    GlAccountsReceivable, GlSalesRevenue, GlVatOutput, GlVatInput,
    GlAccountsPayable, GlInventory, GlCostOfGoodsSold,
    BankName, BankAccountNumber, BankReference,
    InvoicePaymentTerms, InvoiceFooterText,
    VatCapitalGoodsKeywords, VatImportedServicesKeywords,
    DwtDividendAccountCodes, It3bInterestAccountCodes, It3cRoyaltyAccountCodes, IntercompanyAccountCodes
FROM CompanySettings
LIMIT 1;";
                await using var r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                if (await r.ReadAsync().ConfigureAwait(false))
                {
                    // The id is always Guid.Empty on this path because the query does not select
                    // Id. Text columns that are NULL come back from Col as empty strings, since
                    // DBNull converts to an empty string.
                    return new CompanySettingsDto(
                        Guid.Empty,
                        TradingName:                      Col(r, "TradingName")                      ?? string.Empty,
                        CompanyRegistrationNumber:         Col(r, "CompanyRegistrationNumber"),
                        VatNumber:                         Col(r, "VatNumber"),
                        IsVatRegistered:                   ColBool(r, "IsVatRegistered"),
                        StandardVatRate:                   ColDecimal(r, "StandardVatRate"),
                        ChartTemplateKey:                  Col(r, "ChartTemplateKey")                 ?? string.Empty,
                        Telephone:                         Col(r, "Telephone"),
                        Email:                             Col(r, "Email"),
                        AddressLine1:                      Col(r, "AddressLine1"),
                        AddressLine2:                      Col(r, "AddressLine2"),
                        Area:                              Col(r, "Area"),
                        City:                              Col(r, "City"),
                        Province:                          Col(r, "Province"),
                        PostalCode:                        Col(r, "PostalCode"),
                        BranchName:                        Col(r, "BranchName"),
                        Notes:                             Col(r, "Notes"),
                        CreatedUtc:                        ColDateTime(r, "CreatedUtc"),
                        UpdatedUtc:                        ColDateTime(r, "UpdatedUtc"),
                        GlAccountsReceivable:              Col(r, "GlAccountsReceivable")             ?? string.Empty,
                        GlSalesRevenue:                    Col(r, "GlSalesRevenue")                   ?? string.Empty,
                        GlVatOutput:                       Col(r, "GlVatOutput")                      ?? string.Empty,
                        GlVatInput:                        Col(r, "GlVatInput")                       ?? string.Empty,
                        GlAccountsPayable:                 Col(r, "GlAccountsPayable")                ?? string.Empty,
                        GlInventory:                       Col(r, "GlInventory")                      ?? string.Empty,
                        GlCostOfGoodsSold:                 Col(r, "GlCostOfGoodsSold")                ?? string.Empty,
                        BankName:                          Col(r, "BankName"),
                        BankAccountNumber:                 Col(r, "BankAccountNumber"),
                        BankReference:                     Col(r, "BankReference"),
                        InvoicePaymentTerms:               Col(r, "InvoicePaymentTerms"),
                        InvoiceFooterText:                 Col(r, "InvoiceFooterText"),
                        VatCapitalGoodsKeywords:           Col(r, "VatCapitalGoodsKeywords"),
                        VatImportedServicesKeywords:       Col(r, "VatImportedServicesKeywords"),
                        DwtDividendAccountCodes:           Col(r, "DwtDividendAccountCodes"),
                        It3bInterestAccountCodes:          Col(r, "It3bInterestAccountCodes"),
                        It3cRoyaltyAccountCodes:           Col(r, "It3cRoyaltyAccountCodes"),
                        IntercompanyAccountCodes:          Col(r, "IntercompanyAccountCodes"));
                }
            }
            catch { }

            // Reached when both reads fail or find no row; the result is not VAT registered with a
            // zero rate, so sales documents get the non-VAT titles and unconverted line amounts.
            return EmptyCompany();
        }

        /// <summary>
        /// All text fields are null or empty and both timestamps are the current UTC time, so
        /// headers print blank rather than failing.
        /// </summary>
        private static CompanySettingsDto EmptyCompany() => new(
            Id: Guid.Empty,
            TradingName: string.Empty,
            CompanyRegistrationNumber: null,
            VatNumber: null,
            IsVatRegistered: false,
            StandardVatRate: 0m,
            ChartTemplateKey: string.Empty,
            Telephone: null,
            Email: null,
            AddressLine1: null,
            AddressLine2: null,
            Area: null,
            City: null,
            Province: null,
            PostalCode: null,
            BranchName: null,
            Notes: null,
            CreatedUtc: DateTime.UtcNow,
            UpdatedUtc: DateTime.UtcNow,
            GlAccountsReceivable: string.Empty,
            GlSalesRevenue: string.Empty,
            GlVatOutput: string.Empty,
            GlVatInput: string.Empty,
            GlAccountsPayable: string.Empty,
            GlInventory: string.Empty,
            GlCostOfGoodsSold: string.Empty,
            BankName: null,
            BankAccountNumber: null,
            BankReference: null,
            InvoicePaymentTerms: null,
            InvoiceFooterText: null,
            VatCapitalGoodsKeywords: null,
            VatImportedServicesKeywords: null,
            DwtDividendAccountCodes: null,
            It3bInterestAccountCodes: null,
            It3cRoyaltyAccountCodes: null,
            IntercompanyAccountCodes: null);

        private static string? Col(SqliteDataReader r, string name)
        {
            // A column the reader does not have throws and is turned into null; a NULL value
            // becomes an empty string, and other values are trimmed.
            try { return r[name]?.ToString()?.Trim(); } catch { return null; }
        }

        private static bool ColBool(SqliteDataReader r, string name)
        {
            // Any failure to find or read the column as a boolean gives false, which counts as not
            // VAT registered.
            try { return r.GetBoolean(r.GetOrdinal(name)); } catch { return false; }
        }

        private static decimal ColDecimal(SqliteDataReader r, string name)
        {
            // A failed read gives 0, which the callers treat as no VAT rate.
            try { return r.GetDecimal(r.GetOrdinal(name)); } catch { return 0m; }
        }

        private static DateTime ColDateTime(SqliteDataReader r, string name)
        {
            // A failed read uses the current UTC time instead of the stored timestamp.
            try { return r.GetDateTime(r.GetOrdinal(name)); } catch { return DateTime.UtcNow; }
        }
    }
}
