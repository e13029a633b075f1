/*
 * Turns stored sales documents and customer ledger rows into PDF email payloads with attachment
 * bytes, file name, subject, body, recipient address and display name. Each document builder opens
 * its own context, reads the header with its lines untracked, finds the customer by id and loads
 * company settings through a second context. It then maps lines, assembles print data through Doc,
 * and lets Payload convert that data to PDF data and compose the email text. A missing document
 * yields null, while a missing customer still yields a payload with empty code and name and a null
 * address. Statements bypass Doc and Payload and hand the caller's rows straight to the statement
 * PDF builder.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.Pricing;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities.Sales;
using RetailERP.Domain.Entities;

namespace RetailERP.Presentation.BackOffice.Printing;

public static class DocumentEmailExport
{
    /// <summary>
    /// Resolved again on every CreateDb call, so each context reads the connection settings
    /// relative to the application's base directory.
    /// </summary>
    private static string ConnString()
        => RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    public static async Task<DocumentEmailPayload?> BuildInvoiceAsync(Guid invoiceId)
    {
        await using var db = CreateDb();
        var invoice = await db.Invoices.AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == invoiceId)
            .ConfigureAwait(false);
        // An unknown id ends the call here, before customer or company data is read, so callers
        // must handle a null payload.
        if (invoice is null)
        {
            return null;
        }

        var customer = await db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == invoice.CustomerId)
            .ConfigureAwait(false);
        // LoadCompanyAsync opens its own context rather than reusing db, so two connections are
        // open at this point.
        var company = await LoadCompanyAsync().ConfigureAwait(false);
        var vatRate = VatRate(company);
        // Invoice lines are sorted by their line number and may hold null codes or descriptions,
        // hence the empty-string fallbacks. MapIncl treats stored prices as VAT-inclusive and
        // turns them into exclusive figures, whereas the header totals below are passed on
        // unchanged.
        var lines = invoice.Lines.OrderBy(l => l.LineNumber)
            .Select(l => MapIncl(
                (l.ProductCode ?? "").Trim(),
                (l.Description ?? "").Trim(),
                l.Quantity,
                l.UnitPrice,
                l.LineTotal,
                vatRate))
            .ToList();

        // DateTime.ToLocalTime treats a value of unspecified kind as UTC, so the printed date
        // depends on how the stored value's kind is read back.
        var data = Doc(
            company.IsVatRegistered ? "TAX/VAT INVOICE" : "INVOICE",
            invoice.InvoiceNumber ?? "",
            invoice.InvoiceDate.ToLocalTime(),
            invoice.RepName,
            invoice.ReferenceNumber,
            customer,
            lines,
            invoice.Subtotal,
            invoice.TaxTotal,
            invoice.Total,
            company.InvoiceFooterText,
            invoice.Notes);

        // The address is null when no customer matched or the customer has none, so the caller has
        // to supply a recipient itself.
        return Payload(company, data, customer?.Email, "Invoice", $"Please find invoice {data.DocumentNumber} attached.");
    }

    public static async Task<DocumentEmailPayload?> BuildQuotationAsync(Guid quotationId)
    {
        await using var db = CreateDb();
        var quotation = await db.Quotations.AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == quotationId)
            .ConfigureAwait(false);
        if (quotation is null)
        {
            return null;
        }

        var customer = await db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == quotation.CustomerId)
            .ConfigureAwait(false);
        var company = await LoadCompanyAsync().ConfigureAwait(false);
        var vatRate = VatRate(company);
        // Unlike invoices, these lines get no OrderBy, so they print in whatever order the query
        // returned them.
        var lines = quotation.Lines.Select(l => MapIncl(
                l.Sku.Trim(),
                l.Description.Trim(),
                l.Quantity,
                l.UnitPrice,
                l.LineTotal,
                vatRate))
            .ToList();

        var data = Doc(
            "QUOTATION",
            quotation.QuotationNumber.Trim(),
            quotation.CreatedUtc.ToLocalTime(),
            quotation.RepName,
            quotation.Reference,
            customer,
            lines,
            quotation.Subtotal,
            quotation.TaxTotal,
            quotation.GrandTotal,
            company.InvoiceFooterText,
            quotation.Notes);

        return Payload(company, data, customer?.Email, "Quotation", $"Please find quotation {data.DocumentNumber} attached.");
    }

    public static async Task<DocumentEmailPayload?> BuildSalesOrderAsync(Guid salesOrderId)
    {
        await using var db = CreateDb();
        var order = await db.SalesOrders.AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == salesOrderId)
            .ConfigureAwait(false);
        if (order is null)
        {
            return null;
        }

        var customer = await db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == order.CustomerId)
            .ConfigureAwait(false);
        var company = await LoadCompanyAsync().ConfigureAwait(false);
        var vatRate = VatRate(company);
        var lines = order.Lines.Select(l => MapIncl(
                l.Sku.Trim(),
                l.Description.Trim(),
                l.Quantity,
                l.UnitPrice,
                l.LineTotal,
                vatRate))
            .ToList();

        var data = Doc(
            "SALES ORDER",
            order.SalesOrderNumber.Trim(),
            order.CreatedUtc.ToLocalTime(),
            order.RepName,
            order.Reference,
            customer,
            lines,
            order.Subtotal,
            order.TaxTotal,
            order.GrandTotal,
            company.InvoiceFooterText,
            order.Notes);

        return Payload(company, data, customer?.Email, "Sales Order", $"Please find sales order {data.DocumentNumber} attached.");
    }

    public static async Task<DocumentEmailPayload?> BuildProformaAsync(Guid proformaId)
    {
        await using var db = CreateDb();
        var proforma = await db.ProformaInvoices.AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == proformaId)
            .ConfigureAwait(false);
        if (proforma is null)
        {
            return null;
        }

        var customer = await db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == proforma.CustomerId)
            .ConfigureAwait(false);
        var company = await LoadCompanyAsync().ConfigureAwait(false);
        var vatRate = VatRate(company);
        var lines = proforma.Lines.Select(l => MapIncl(
                l.Sku.Trim(),
                l.Description.Trim(),
                l.Quantity,
                l.UnitPrice,
                l.LineTotal,
                vatRate))
            .ToList();

        var data = Doc(
            "PROFORMA INVOICE",
            proforma.ProformaNumber.Trim(),
            proforma.CreatedUtc.ToLocalTime(),
            proforma.RepName,
            proforma.Reference,
            customer,
            lines,
            proforma.Subtotal,
            proforma.TaxTotal,
            proforma.GrandTotal,
            company.InvoiceFooterText,
            proforma.Notes);

        return Payload(company, data, customer?.Email, "Proforma Invoice", $"Please find proforma invoice {data.DocumentNumber} attached.");
    }

    public static async Task<DocumentEmailPayload?> BuildCreditNoteAsync(Guid creditNoteId)
    {
        await using var db = CreateDb();
        var creditNote = await db.CustomerCreditNoteHeaders.AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == creditNoteId)
            .ConfigureAwait(false);
        if (creditNote is null)
        {
            return null;
        }

        var customer = await db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == creditNote.CustomerId)
            .ConfigureAwait(false);
        var company = await LoadCompanyAsync().ConfigureAwait(false);
        // Stays null when the credit note has no original invoice or that invoice no longer
        // exists, which leaves the reference slot empty.
        string? origInv = null;
        if (creditNote.OriginalInvoiceId is { } oid)
        {
            origInv = await db.Invoices.AsNoTracking()
                .Where(i => i.Id == oid)
                .Select(i => i.InvoiceNumber)
                .FirstOrDefaultAsync()
                .ConfigureAwait(false);
        }

        // Credit note lines are sorted by description, carry an empty item code and a fixed unit,
        // and skip MapIncl. Their stored unit price and line total therefore reach the PDF without
        // any VAT-inclusive-to-exclusive conversion.
        var lines = creditNote.Lines.OrderBy(l => l.Description)
            .Select(l => new SalesDocumentPrintBuilder.LineItem(
                "",
                (l.Description ?? "").Trim(),
                "EA",
                l.Quantity,
                l.UnitPrice,
                l.LineTotal))
            .ToList();

        // The original invoice number goes into the order-reference position, no rep is printed,
        // and the credit reason fills the notes slot.
        var data = Doc(
            company.IsVatRegistered ? "TAX CREDIT NOTE" : "CREDIT NOTE",
            creditNote.CreditNoteNumber.Trim(),
            creditNote.CreditNoteDate.ToLocalTime(),
            null,
            origInv,
            customer,
            lines,
            creditNote.SubTotal,
            creditNote.VatAmount,
            creditNote.TotalAmount,
            company.InvoiceFooterText,
            creditNote.Reason);

        return Payload(company, data, customer?.Email, "Credit Note", $"Please find credit note {data.DocumentNumber} attached.");
    }

    public static async Task<DocumentEmailPayload?> BuildCustomerStatementAsync(
        string customerCode,
        IReadOnlyList<GetCustomerAccountsReceivableLedger.Row> rows,
        DateTime? fromDate,
        DateTime? toDate)
    {
        // A blank code returns null before any database work is done.
        if (string.IsNullOrWhiteSpace(customerCode))
        {
            return null;
        }

        await using var db = CreateDb();
        // The trimmed code must match exactly. If no customer is found, the statement still
        // builds, using the code in place of a display name and a null address.
        var customer = await db.Customers.AsNoTracking()
            .FirstOrDefaultAsync(c => c.CustomerCode == customerCode.Trim())
            .ConfigureAwait(false);
        var company = await LoadCompanyAsync().ConfigureAwait(false);
        var bytes = CustomerStatementPdfBuilder.Build(
            company,
            customerCode.Trim(),
            customer?.DisplayName,
            rows,
            fromDate,
            toDate);

        var periodLabel = FormatPeriod(fromDate, toDate);
        // The code is used untrimmed here, and Sanitize trims only the ends of the whole string.
        // For example, a code of " C01" keeps its inner space and gives "Statement_ C01_" followed
        // by the date digits.
        var fileName = Sanitize($"Statement_{customerCode}_{DateTime.Now:yyyyMMdd}") + ".pdf";
        var companyLabel = string.IsNullOrWhiteSpace(company.TradingName)
            ? "Silica Accounts Lite"
            : company.TradingName.Trim();
        return new DocumentEmailPayload(
            bytes,
            fileName,
            $"Customer statement {customerCode.Trim()} — {companyLabel}",
            $"Dear {(customer?.DisplayName ?? customerCode).Trim()},\r\n\r\n" +
            $"Please find your account statement{periodLabel} attached.\r\n\r\n" +
            $"Regards,\r\n{companyLabel}",
            customer?.Email,
            customer?.DisplayName ?? customerCode.Trim());
    }

    /// <summary>
    /// This is the single place where document PDFs are rendered and worded, so every document type
    /// shares one file-name, subject and body pattern. Only the label and the opening sentence
    /// differ.
    /// </summary>
    private static DocumentEmailPayload Payload(
        CompanySettingsDto company,
        SalesDocumentPrintBuilder.DocumentData data,
        string? email,
        string docLabel,
        string bodyLead)
    {
        var pdfData = ToPdfData(data);
        var pdfBytes = SalesDocumentPdfBuilder.Build(company, pdfData);

        var companyLabel = string.IsNullOrWhiteSpace(company.TradingName)
            ? "Silica Accounts Lite"
            : company.TradingName.Trim();
        // Characters that are invalid in file names become underscores. A number such as "INV/001"
        // therefore yields "Invoice_INV_001.pdf".
        var fileName = Sanitize($"{docLabel}_{data.DocumentNumber}") + ".pdf";
        var subject = $"{docLabel} {data.DocumentNumber} — {companyLabel}";
        var body = $"Dear {data.CustomerName},\r\n\r\n{bodyLead}\r\n\r\nRegards,\r\n{companyLabel}";
        return new DocumentEmailPayload(pdfBytes, fileName, subject, body, email, data.CustomerName);
    }

    /// <summary>
    /// Fills the print record with a fixed page number of 1 and leaves address, postal code,
    /// customer reference, VAT number and payment terms null. Blank notes collapse to null, so
    /// notes consisting only of whitespace print nothing.
    /// </summary>
    private static SalesDocumentPrintBuilder.DocumentData Doc(
        string title,
        string number,
        DateTime date,
        string? rep,
        string? orderRef,
        CustomerEntity? customer,
        List<SalesDocumentPrintBuilder.LineItem> lines,
        decimal subtotal,
        decimal tax,
        decimal total,
        string footer,
        string? notes)
        => new(
            title,
            number.Trim(),
            date,
            rep,
            orderRef,
            1,
            (customer?.CustomerCode ?? "").Trim(),
            (customer?.DisplayName ?? "").Trim(),
            null,
            null,
            null,
            null,
            null,
            lines,
            subtotal,
            tax,
            total,
            footer,
            string.IsNullOrWhiteSpace(notes) ? null : notes.Trim());

    /// <summary>
    /// Copies positionally between the print-layer and PDF-layer record shapes, mapping each line's
    /// exclusive total to the PDF line total. A field added to either constructor must be added
    /// here in the same position.
    /// </summary>
    private static SalesDocumentPdfBuilder.DocumentData ToPdfData(SalesDocumentPrintBuilder.DocumentData data)
        => new(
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
                l.TotalExcl)).ToList(),
            data.SubtotalExcl,
            data.TaxTotal,
            data.GrandTotal,
            data.FooterText,
            data.DocumentNotes);

    /// <summary>
    /// Rounds the inclusive values to two decimals first, then derives exclusive values through
    /// VatMath only when a positive rate applies. With a rate of zero, an inclusive unit price of
    /// 12.5 is simply rounded and used as is. Unit and line are converted separately, so unit times
    /// quantity need not equal the line total, and quantity passes through unrounded.
    /// </summary>
    private static SalesDocumentPrintBuilder.LineItem MapIncl(
        string itemCode,
        string description,
        decimal quantity,
        decimal unitPriceIncl,
        decimal lineTotalIncl,
        decimal vatRate)
    {
        var totalIncl = VatMath.Round2(lineTotalIncl);
        var lineExcl = vatRate > 0 ? VatMath.ExclFromIncl(totalIncl, vatRate) : totalIncl;
        var unitExcl = vatRate > 0 ? VatMath.ExclFromIncl(VatMath.Round2(unitPriceIncl), vatRate) : VatMath.Round2(unitPriceIncl);
        return new SalesDocumentPrintBuilder.LineItem(itemCode, description, "EA", quantity, unitExcl, lineExcl);
    }

    /// <summary>
    /// Converts a percentage setting to a fraction, so 15 becomes 0.15. A company that is not
    /// VAT-registered, or has a non-positive rate, gets 0, which switches MapIncl to plain
    /// rounding.
    /// </summary>
    private static decimal VatRate(CompanySettingsDto company)
    {
        if (!company.IsVatRegistered || company.StandardVatRate <= 0)
        {
            return 0m;
        }

        return company.StandardVatRate / 100m;
    }

    /// <summary>
    /// Every call returns a fresh context that the caller owns and disposes through await using.
    /// </summary>
    private static RetailErpDbContext CreateDb()
    {
        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(ConnString())
            .Options;
        return new RetailErpDbContext(options);
    }

    /// <summary>
    /// When several settings rows exist, the earliest-created one wins.
    /// </summary>
    private static async Task<CompanySettingsDto> LoadCompanyAsync()
    {
        await using var db = CreateDb();
        var e = await db.CompanySettings.AsNoTracking()
            .OrderBy(x => x.CreatedUtc)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
        // The fallback used when no settings row exists is marked as not VAT-registered, so
        // VatRate yields 0 despite its stored rate. Its trading name is non-blank, so email labels
        // show it instead of the fixed fallback label.
        return e is null
            ? new CompanySettingsDto(Guid.Empty, "Company", null, null, false, 15m, "", null, null, null, null, null, null, null, null, null, null, DateTime.UtcNow, DateTime.UtcNow, "", "", "", "", "", "", "", null, null, null, null, null, null, null, null, null, null, null)
            : new CompanySettingsDto(
                e.Id,
                e.TradingName ?? "",
                e.CompanyRegistrationNumber,
                e.VatNumber,
                e.IsVatRegistered,
                e.StandardVatRate,
                e.ChartTemplateKey ?? "",
                e.Telephone,
                e.Email,
                e.AddressLine1,
                e.AddressLine2,
                e.Area,
                e.City,
                e.Province,
                e.PostalCode,
                e.BranchName,
                e.Notes,
                e.CreatedUtc,
                e.UpdatedUtc,
                e.GlAccountsReceivable ?? "",
                e.GlSalesRevenue ?? "",
                e.GlVatOutput ?? "",
                e.GlVatInput ?? "",
                e.GlAccountsPayable ?? "",
                e.GlInventory ?? "",
                e.GlCostOfGoodsSold ?? "",
                e.BankName,
                e.BankAccountNumber,
                e.BankReference,
                e.InvoicePaymentTerms,
                e.InvoiceFooterText,
                e.VatCapitalGoodsKeywords,
                e.VatImportedServicesKeywords,
                e.DwtDividendAccountCodes,
                e.It3bInterestAccountCodes,
                e.It3cRoyaltyAccountCodes,
                e.IntercompanyAccountCodes);
    }

    /// <summary>
    /// Replaces every character that is invalid in a file name with an underscore before the blank
    /// check. A result that is empty or only whitespace becomes "Document", and any other result is
    /// trimmed at the ends.
    /// </summary>
    private static string Sanitize(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "Document" : value.Trim();
    }

    /// <summary>
    /// Returns a fragment with a leading space so it can follow the word "statement" directly, or
    /// an empty string when neither bound is set. Dates use the "dd MMM yyyy" pattern under the
    /// current culture, so month abbreviations follow the machine's locale.
    /// </summary>
    private static string FormatPeriod(DateTime? from, DateTime? to)
    {
        if (from is null && to is null)
        {
            return string.Empty;
        }

        if (from is not null && to is not null)
        {
            return $" ({from:dd MMM yyyy} – {to:dd MMM yyyy})";
        }

        return from is not null ? $" (from {from:dd MMM yyyy})" : $" (to {to:dd MMM yyyy})";
    }
}
