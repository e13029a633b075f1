/*
 * Defines the EF Core shapes of a proforma invoice and its lines, plus an idempotent SQL Server
 * script that creates their tables, a number sequence and a link column on Invoices when they are
 * absent. EnsureAsync sends the script to the database through the context, so it can run before
 * the entities are read or saved.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Domain.Entities;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Header row; the totals are stored values, so nothing in this type recomputes them from Lines.
/// </summary>
public sealed class ProformaInvoiceEntity
{
    public Guid Id { get; set;}

    /// <summary>Formatted printable number.</summary>
    public string ProformaNumber { get; set;} = string.Empty;
        public Guid CustomerId { get; set;}
        public DateTime CreatedUtc { get; set;}
        /// <summary>
        /// New rows start as "Open"; the table column holds at most 20 characters.
        /// </summary>
        public string Status { get; set;} = "Open";
        public Guid CompanyId { get; set;}
        /// <summary>
        /// Subtotal, TaxTotal and GrandTotal map to decimal(18,2) columns, so any extra decimal
        /// places are not kept in the table.
        /// </summary>
        public decimal Subtotal { get; set;}
        public decimal TaxTotal { get; set;}
        public decimal GrandTotal { get; set;}
        public string? Reference { get; set;}
        public string? Notes { get; set;}

    /// <summary>Sales rep code. Null for legacy rows.</summary>
    public string? RepCode { get; set;}

    /// <summary>Sales rep name. Null for legacy rows.</summary>
    public string? RepName { get; set;}

    /// <summary>Set when saved from a quotation conversion. Null for manually entered proformas.</summary>
    public Guid? SourceQuotationId { get; set;}

    public string? QuotationNumber { get; set;}
    public string? CustomerCode { get; set;}
    public string? CustomerName { get; set;}
    public string? Currency { get; set;}
    public decimal ExchangeRate { get; set;}
    public string? PriceListCode { get; set;}

    /// <summary>
    /// Child lines; the line's ProformaInvoiceId and ProformaInvoice navigation refer back to this
    /// header.
    /// </summary>
    public List<ProformaInvoiceLineEntity> Lines { get; set;} = [];
}

public sealed class ProformaInvoiceLineEntity
{
    public Guid Id { get; set;}
    public Guid ProformaInvoiceId { get; set;}
    public Guid CompanyId { get; set;}
    public Guid ProductId { get; set;}
    public string Sku { get; set;} = string.Empty;
    public string Description { get; set;} = string.Empty;
    /// <summary>
    /// Quantity uses decimal(18,3) in the table, one more decimal place than the money columns.
    /// </summary>
    public decimal Quantity { get; set;}
    public decimal UnitPrice { get; set;}
    public decimal LineTotal { get; set;}
    /// <summary>
    /// null! only silences the nullable warning; EF Core sets this reference when a line is loaded
    /// with or attached to its header.
    /// </summary>
    public ProformaInvoiceEntity ProformaInvoice { get; set;} = null!;
}

/// <summary>
/// The guards in EnsureSql make the script safe to run on every startup: each table, the sequence
/// and the added column is created only if it does not exist yet.
/// </summary>
public static class ProformaInvoiceSchemaPatch
{
    /// <summary>Single source of truth for the proformas tables.</summary>
    public const string EnsureSql = @"
IF OBJECT_ID('dbo.ProformaInvoices', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ProformaInvoices
    (
        Id uniqueidentifier NOT NULL CONSTRAINT PK_ProformaInvoices PRIMARY KEY,
        ProformaNumber nvarchar(50) NOT NULL,
        CustomerId uniqueidentifier NOT NULL,
        CreatedUtc datetime2 NOT NULL,
        Status nvarchar(20) NOT NULL,
        CompanyId uniqueidentifier NOT NULL,
        Subtotal decimal(18,2) NOT NULL,
        TaxTotal decimal(18,2) NOT NULL,
        GrandTotal decimal(18,2) NOT NULL,
        Reference nvarchar(100) NULL,
        Notes nvarchar(400) NULL,
        RepCode nvarchar(50) NULL,
        RepName nvarchar(100) NULL,
        SourceQuotationId uniqueidentifier NULL
    );

    CREATE UNIQUE INDEX IX_ProformaInvoices_ProformaNumber ON dbo.ProformaInvoices(ProformaNumber);
END

IF OBJECT_ID('dbo.ProformaInvoiceLines', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.ProformaInvoiceLines
    (
        Id uniqueidentifier NOT NULL CONSTRAINT PK_ProformaInvoiceLines PRIMARY KEY,
        ProformaInvoiceId uniqueidentifier NOT NULL,
        CompanyId uniqueidentifier NOT NULL,
        ProductId uniqueidentifier NOT NULL,
        Sku nvarchar(50) NOT NULL,
        Description nvarchar(200) NOT NULL,
        Quantity decimal(18,3) NOT NULL,
        UnitPrice decimal(18,2) NOT NULL,
        LineTotal decimal(18,2) NOT NULL,
        CONSTRAINT FK_ProformaInvoiceLines_ProformaInvoices
            FOREIGN KEY (ProformaInvoiceId) REFERENCES dbo.ProformaInvoices(Id) ON DELETE CASCADE
    );

    CREATE INDEX IX_ProformaInvoiceLines_ProformaInvoiceId
        ON dbo.ProformaInvoiceLines(ProformaInvoiceId);
END

IF NOT EXISTS (SELECT 1 FROM sys.sequences WHERE name = N'ProformaInvoiceNumberSeq' AND SCHEMA_NAME(schema_id) = N'dbo')
BEGIN
    CREATE SEQUENCE dbo.ProformaInvoiceNumberSeq
        AS BIGINT
        START WITH 0
        INCREMENT BY 1;
END

IF OBJECT_ID('dbo.Invoices', 'U') IS NOT NULL
   AND NOT EXISTS (
       SELECT 1 FROM sys.columns
       WHERE object_id = OBJECT_ID('dbo.Invoices') AND name = 'SourceProformaInvoiceId')
BEGIN
    ALTER TABLE dbo.Invoices ADD SourceProformaInvoiceId uniqueidentifier NULL;
END
";

    /// <summary>
    /// Sends the whole EnsureSql text as one batch; the returned task completes when the database
    /// has run it, and the token can cancel the call.
    /// </summary>
    public static Task EnsureAsync(RetailErpDbContext db, CancellationToken cancellationToken = default) =>
        db.Database.ExecuteSqlRawAsync(EnsureSql, cancellationToken);
}
