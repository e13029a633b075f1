/*
 * Reuses the sales order entry screen for tax invoices. It numbers documents from existing invoice
 * numbers and accepts the screen's rows as an invoice through the AcceptInvoice use case. It also
 * prints, emails, lists and reloads invoices. Importing a sales order, loading a proforma or
 * reloading a stored invoice fills the screen and sets the two source ids and the inherited
 * _lastAcceptedOrderId. AcceptDocumentAsync writes those source ids onto the invoice and marks the
 * sources Converted, replacing an unposted invoice with the same number inside one database
 * transaction.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>Tax invoice entry: the sales order screen, accepted and posted through <see cref="AcceptInvoice"/>.</summary>
public sealed class InvoiceView : SalesOrderView
{
    /// <summary>
    /// The prefix selects the existing invoice numbers and is also given to NextDocumentNumber for
    /// working out the next one.
    /// </summary>
    private const string InvoicePrefix = "INV";

    /// <summary>
    /// These are the source documents of the invoice on screen. An import or a proforma load sets
    /// at most one of them, while a reload copies both from the stored invoice.
    /// </summary>
    private Guid? _sourceSalesOrderId;
    private Guid? _sourceProformaInvoiceId;

    /// <summary>
    /// Each call opens its own service scope and reads every invoice number with the INV prefix.
    /// NextDocumentNumber then works out the preview number from them.
    /// </summary>
    protected override async Task<string> GetPreviewSalesOrderNumberAsync()
    {
        using var scope = App.Services.CreateScope();

        var numbers = await scope.ServiceProvider.GetRequiredService<ISalesRepository>()
            .GetInvoiceNumbersWithPrefixAsync(InvoicePrefix)
            .ConfigureAwait(false);

        return NextDocumentNumber(InvoicePrefix, numbers);
    }

    /// <summary>
    /// The steps run in this order. First comes optional serial allocation. Then, inside one
    /// transaction, an unposted invoice with the same number is replaced, the source statuses are
    /// updated, AcceptInvoice runs and the serials are allocated. The commit comes last and is
    /// reached only when every earlier step succeeded.
    /// </summary>
    protected override async Task<Guid> AcceptDocumentAsync(
        string docNo,
        CustomerEntity customer,
        DateTime createdUtc,
        List<SalesOrderLineRow> meaningfulRows,
        string? reference,
        string? docNote,
        string repCode,
        string repName,
        decimal totalExcl,
        decimal totalTax,
        decimal totalIncl)
    {
        // Serial-tracked lines: pick on-hand serials before accepting; closing the dialog aborts the accept.
        IReadOnlyDictionary<Guid, IReadOnlyList<string>>? serialsByLine = null;
        // One new Guid per row, index-aligned with meaningfulRows. The dialog keys its result by
        // these Guids, so a key's position later finds both the row and the saved invoice line at
        // the same index.
        var lineKeys = meaningfulRows.Select(_ => Guid.NewGuid()).ToList();
        // Without the serial tracking licence feature, serialsByLine stays null and the whole
        // serial step, both here and after the accept, is skipped.
        if (Licence.LicenceFeatureService.HasSerialTracking)
        {
            using var serialScope = App.Services.CreateScope();
            // Distinct ids keep the query short when rows repeat a product. The result marks which
            // lines need serials.
            var productIds = meaningfulRows.Select(r => r.ProductId).Distinct().ToList();
            var trackedIds = await serialScope.ServiceProvider.GetRequiredService<RetailErpDbContext>().Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id) && p.TrackSerialNumbers)
                .Select(p => p.Id)
                .ToListAsync().ConfigureAwait(true);

            // ConfigureAwait(true) above keeps this on the UI thread, where the dialog is created
            // and shown. The (int) cast drops any fraction, so a quantity of 2.5 is passed as 2.
            // When TryCreateAsync returns null, the accept goes ahead without serials.
            var serialDlg = await Views.SerialNumbers.SerialAllocationDialog
                .TryCreateAsync(Window.GetWindow(this), meaningfulRows
                    .Select((row, i) => new Views.SerialNumbers.SerialAllocationDialog.InvoiceSerialLine
                    {
                        InvoiceLineId = lineKeys[i],
                        ProductId = row.ProductId,
                        Sku = row.ItemNumber ?? string.Empty,
                        Description = row.Gr ?? string.Empty,
                        Quantity = (int)row.Quantity,
                        TrackSerialNumbers = trackedIds.Contains(row.ProductId)
                    })
                    .ToList())
                .ConfigureAwait(true);
            if (serialDlg is not null)
            {
                // Cancelling, or an empty result, throws before any transaction is opened, so
                // nothing has been written yet.
                if (serialDlg.ShowDialog() != true || serialDlg.Result is null)
                    throw new InvalidOperationException($"Serial numbers were not allocated. Invoice {docNo} was not accepted.");
                serialsByLine = serialDlg.Result;
            }
        }

        using var scope = App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();

        // Disposing the transaction without CommitAsync rolls back what ran on it, so a throw in
        // any step below undoes the deletes run through db.
        await using var transaction = await db.Database.BeginTransactionAsync().ConfigureAwait(false);

        // Amend: an invoice that is not posted yet is replaced by the one accepted now.
        var existing = await db.Invoices
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.InvoiceNumber == docNo)
            .ConfigureAwait(false);

        // A posted invoice stops the accept. Otherwise the lines are deleted before the header.
        // ExecuteDeleteAsync runs straight against the database inside the transaction rather than
        // waiting for SaveChangesAsync.
        if (existing is not null)
        {
            if (await InvoicePostingHelper.IsPostedAsync(db, existing.Id, existing.CustomerId, docNo).ConfigureAwait(false))
                throw new InvalidOperationException($"Invoice {docNo} has already been posted. Use Credit Note to reverse it.");

            await db.InvoiceLines.Where(l => l.InvoiceId == existing.Id).ExecuteDeleteAsync().ConfigureAwait(false);
            await db.Invoices.Where(i => i.Id == existing.Id).ExecuteDeleteAsync().ConfigureAwait(false);
        }

        // The proforma and the sales order are read without AsNoTracking, and Status is set on the
        // loaded entities. An id whose row no longer exists is skipped without error.
        if (_sourceProformaInvoiceId is Guid proformaId
            && await db.ProformaInvoices.FirstOrDefaultAsync(p => p.Id == proformaId).ConfigureAwait(false) is { } proforma)
        {
            proforma.Status = "Converted";
        }

        if (_sourceSalesOrderId is Guid salesOrderId
            && await db.SalesOrders.FirstOrDefaultAsync(s => s.Id == salesOrderId).ConfigureAwait(false) is { } salesOrder)
        {
            salesOrder.Status = "Converted";
        }

        // Codes and descriptions are trimmed and upper-cased invariantly. A zero PriceIncl falls
        // back to PriceIncl2, so PriceIncl 0 with PriceIncl2 115 gives 115.
        var lines = meaningfulRows
            .Select(row => new CreateSaleLineDto(
                row.ProductId,
                (row.ItemNumber ?? string.Empty).Trim().ToUpperInvariant(),
                (row.Gr ?? string.Empty).Trim().ToUpperInvariant(),
                row.Quantity,
                row.PriceIncl != 0 ? row.PriceIncl : row.PriceIncl2,
                row.TotalIncl,
                row.Discount))
            .ToList();

        // The reference goes into the DTO and is also passed as the second argument to
        // ExecuteAsync.
        var result = await scope.ServiceProvider.GetRequiredService<AcceptInvoice>()
            .ExecuteAsync(
                new CreateAcceptedInvoiceDto(
                    docNo,
                    customer.Id,
                    createdUtc,
                    lines,
                    totalExcl,
                    totalTax,
                    totalIncl,
                    ReferenceNumber: reference,
                    Notes: docNote,
                    RepCode: repCode,
                    RepName: repName,
                    SourceSalesOrderId: _sourceSalesOrderId,
                    SourceProformaInvoiceId: _sourceProformaInvoiceId),
                reference)
            .ConfigureAwait(false);

        // The saved line ids are read back in LineNumber order, so index i lines up with row i.
        // For example, the key made for the third row gives i = 2, which pairs the third invoice
        // line with meaningfulRows[2].ProductId.
        if (serialsByLine is not null)
        {
            // Invoice lines are numbered in row order.
            var invoiceLineIds = await db.InvoiceLines.AsNoTracking()
                .Where(l => l.InvoiceId == result.InvoiceId)
                .OrderBy(l => l.LineNumber)
                .Select(l => l.Id)
                .ToListAsync().ConfigureAwait(false);
            var serials = scope.ServiceProvider.GetRequiredService<ISerialNumberRepository>();
            foreach (var (lineKey, serialNumbers) in serialsByLine)
            {
                var i = lineKeys.IndexOf(lineKey);
                await serials.AllocateOnSaleAsync(
                    result.InvoiceId, invoiceLineIds[i], meaningfulRows[i].ProductId, customer.Id, serialNumbers, docNo, repCode)
                    .ConfigureAwait(false);
            }
            await db.SaveChangesAsync().ConfigureAwait(false);
        }

        // The invoice id returned by AcceptInvoice is handed back only after the commit succeeds.
        await transaction.CommitAsync().ConfigureAwait(false);
        return result.InvoiceId;
    }

    protected override Task PrintDocumentAsync(Guid documentId)
        => DocumentPrintService.PrintInvoiceAsync(documentId);

    protected override Task<DocumentEmailPayload?> BuildEmailPayloadAsync(Guid documentId)
        => DocumentEmailExport.BuildInvoiceAsync(documentId);

    /// <summary>
    /// Lists stored invoices. Choosing one puts its number in the document box and reloads it,
    /// while an empty list or a cancelled dialog changes nothing.
    /// </summary>
    protected override async Task OpenSalesOrderResultsDialogAsync()
    {
        try
        {
            var rows = await MainWindow.LoadInvoiceResultRowsAsync().ConfigureAwait(true);
            if (rows.Count == 0)
            {
                MessageBox.Show("No invoices were found.", "Invoice List", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new InvoiceResultsDialog(rows)
            {
                Owner = Window.GetWindow(this),
                Title = "Invoice List",
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The choice is matched back to the loaded rows by InvoiceId, and no match returns
            // without loading.
            if (dialog.ShowDialog() != true || rows.FirstOrDefault(r => r.InvoiceId == dialog.SelectedInvoiceId) is not { } selected)
                return;

            txtDocumentNumber.Text = selected.InvoiceNumber;
            await ReloadInvoiceByDocumentNumberAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Invoice List Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Import Sales Order: loads a sales order's customer and lines into this invoice.</summary>
    protected override async Task OpenQuotationImportDialogAsync()
    {
        try
        {
            var rows = await MainWindow.LoadSalesOrderResultRowsAsync().ConfigureAwait(true);
            if (rows.Count == 0)
            {
                MessageBox.Show("No sales orders were found.", "Import Sales Order", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new MainWindow.SalesOrderResultsDialog(rows)
            {
                Owner = Window.GetWindow(this),
                Title = "Import Sales Order",
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dialog.ShowDialog() != true || dialog.SelectedSalesOrderId is not Guid salesOrderId)
                return;

            using var scope = App.Services.CreateScope();
            var salesOrder = await scope.ServiceProvider.GetRequiredService<RetailErpDbContext>().SalesOrders
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == salesOrderId)
                .ConfigureAwait(true);

            if (salesOrder is null)
                return;

            // An order whose status is Converted, Cancelled or Cleaned is refused with a warning,
            // and the screen stays as it was.
            if (salesOrder.Status is "Converted" or "Cancelled" or "Cleaned")
            {
                MessageBox.Show($"Sales Order {salesOrder.SalesOrderNumber} is {salesOrder.Status} and cannot be invoiced.", "Import Sales Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The order was read without tracking, so renaming it only makes the screen keep the
            // current invoice number instead of the order's number; nothing is saved.
            salesOrder.SalesOrderNumber = txtDocumentNumber.Text;
            await LoadSalesOrderIntoScreenAsync(salesOrder).ConfigureAwait(true);

            // The source ids are set only after the load succeeds, and the proforma link is
            // cleared so the invoice records just this order. _lastAcceptedOrderId goes back to
            // Guid.Empty.
            _sourceSalesOrderId = salesOrderId;
            _sourceProformaInvoiceId = null;
            _lastAcceptedOrderId = Guid.Empty;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Import Sales Order", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the invoice whose number matches the trimmed, upper-cased document box text, or
    /// reports that none was found.
    /// </summary>
    private async Task ReloadInvoiceByDocumentNumberAsync()
    {
        try
        {
            var docNo = (txtDocumentNumber.Text ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(docNo))
                return;

            using var scope = App.Services.CreateScope();
            var invoice = await scope.ServiceProvider.GetRequiredService<RetailErpDbContext>().Invoices
                .AsNoTracking()
                .Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.InvoiceNumber == docNo)
                .ConfigureAwait(true);

            if (invoice is null)
            {
                MessageBox.Show($"Invoice {docNo} was not found.", "Reload Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The sales order screen takes the invoice as it would a sales order; line totals are recalculated.
            await LoadSalesOrderIntoScreenAsync(new SalesOrderEntity
            {
                SalesOrderNumber = invoice.InvoiceNumber,
                CustomerId = invoice.CustomerId,
                CreatedUtc = invoice.InvoiceDate,
                Reference = invoice.ReferenceNumber,
                Notes = invoice.Notes,
                RepCode = invoice.RepCode,
                RepName = invoice.RepName,
                Lines = invoice.Lines
                    .OrderBy(l => l.LineNumber)
                    .Select(l => new SalesOrderLineEntity
                    {
                        ProductId = l.ProductId,
                        Sku = l.ProductCode,
                        Description = l.Description,
                        Quantity = l.Quantity,
                        UnitPrice = l.UnitPrice,
                        Discount = l.Discount
                    })
                    .ToList()
            }).ConfigureAwait(true);

            // Keeping the invoice id and its stored source ids means that accepting again under
            // the same number takes the amend path with the same sources.
            _lastAcceptedOrderId = invoice.Id;
            _sourceSalesOrderId = invoice.SourceSalesOrderId;
            _sourceProformaInvoiceId = invoice.SourceProformaInvoiceId;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Reload Invoice Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fills the screen from a proforma, using the current document number and the current UTC
    /// time. It throws when the proforma is missing instead of showing a message.
    /// </summary>
    private async Task LoadProformaIntoInvoiceAsync(Guid proformaId)
    {
        using var scope = App.Services.CreateScope();
        var proforma = await scope.ServiceProvider.GetRequiredService<RetailErpDbContext>().ProformaInvoices
            .AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == proformaId)
            .ConfigureAwait(true);

        if (proforma is null)
            throw new InvalidOperationException("The selected proforma invoice could not be found.");

        await LoadSalesOrderIntoScreenAsync(new SalesOrderEntity
        {
            SalesOrderNumber = txtDocumentNumber.Text,
            CustomerId = proforma.CustomerId,
            CreatedUtc = DateTime.UtcNow,
            Reference = proforma.Reference,
            Notes = proforma.Notes,
            RepCode = proforma.RepCode,
            RepName = proforma.RepName,
            Lines = proforma.Lines
                .Select(l => new SalesOrderLineEntity
                {
                    ProductId = l.ProductId,
                    Sku = l.Sku,
                    Description = l.Description,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice
                })
                .ToList()
        }).ConfigureAwait(true);

        // The sales order link is cleared so only the proforma is recorded as the source.
        // _lastAcceptedOrderId goes back to Guid.Empty, as after an import.
        _sourceProformaInvoiceId = proformaId;
        _sourceSalesOrderId = null;
        _lastAcceptedOrderId = Guid.Empty;
    }
}
