/*
 * Builds sales-document, customer-statement and bank-statement PDFs with known values, then checks
 * the text that PdfPig extracts from them. The sales test also checks that a long document is
 * split across pages, with totals only on the last page. The bank test builds its own small PDF in
 * memory and runs it through the statement parser.
 */
using RetailERP.Application.Dtos.Setup;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Views.Accounting;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace RetailERP.Tests;

/// <summary>The PDF builders that DocumentPrintService and DocumentEmailExport call, read back with PdfPig.</summary>
public class PdfBuilderTests
{
    /// <summary>
    /// Shared company settings for both builder tests. Only some of the fields are filled, and the
    /// rest stay null.
    /// </summary>
    private static readonly CompanySettingsDto Company = new(
        Guid.NewGuid(), "Brightledger Traders", null, "4123456789", true, 15m, null, "011 555 0100", "sales@brightledger.test",
        "12 Market Street", null, null, "Durban", null, "4001", null, null, DateTime.UtcNow, DateTime.UtcNow,
        null, null, null, null, null, null, null, "First Bank", "62001234567", null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Opens the PDF bytes and joins the text of every page with newlines, so one assertion can
    /// search the whole document.
    /// </summary>
    private static string TextOf(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Letters in drawing order: the substitute font on machines without Arial can make a label overrun its value.
        return string.Join("\n", document.GetPages().Select(p => p.Text));
    }

    [Fact]
    public void SalesDocumentShowsNumberCustomerLineAndVatTotals()
    {
        // One line of 2 at 100 gives 200 excluding VAT, 30 tax and 230 in total. These are the
        // figures checked below.
        var data = new SalesDocumentPdfBuilder.DocumentData(
            "TAX INVOICE", "INV00000042", new DateTime(2026, 3, 5), "ANN", "PO-77", 1,
            "CUS001", "ACME STORES", "1 Main Road\nBerea", "4001", "", "", "30 days",
            [new SalesDocumentPdfBuilder.LineItem("HAM01", "CLAW HAMMER", "EA", 2m, 100m, 200m)],
            200m, 30m, 230m, "Goods remain ours until paid.", null);

        var text = TextOf(SalesDocumentPdfBuilder.Build(Company, data));

        // Upper-case fragments are used rather than full strings, because the extracted text can
        // interleave labels and values.
        Assert.Contains("BRIGHTLEDGER", text);
        Assert.Contains("INVOICE", text);
        Assert.Contains("INV00000042", text);
        Assert.Contains("CUS001", text);
        Assert.Contains("ACME", text);
        Assert.Contains("HAM01", text);
        Assert.Contains("HAMMER", text);
        // Amounts are formatted with N2 in the current culture, so the expectation matches the
        // builder's number formatting on any machine.
        Assert.Contains(200m.ToString("N2"), text);
        Assert.Contains(30m.ToString("N2"), text);
        Assert.Contains(230m.ToString("N2"), text);

        // Eighty lines run onto more pages, the totals on the last only.
        var lines = Enumerable.Range(1, 80).Select(i => new SalesDocumentPdfBuilder.LineItem($"ITM{i:000}", $"ITEM {i}", "EA", 1m, 10m, 10m)).ToList();
        // The record copy swaps in 80 lines of 10 each. Its totals of 800, 120 tax and 920 are
        // given explicitly, since the builder is handed the totals.
        using var document = PdfDocument.Open(SalesDocumentPdfBuilder.Build(Company, data with { Lines = lines, SubtotalExcl = 800m, TaxTotal = 120m, GrandTotal = 920m }));
        var pages = document.GetPages().ToList();
        Assert.True(pages.Count > 1);
        Assert.Contains("ITM080", pages[^1].Text);
        Assert.Contains(920m.ToString("N2"), pages[^1].Text);
        // The grand total must not appear on the first page, which shows the totals are printed
        // only after the final line.
        Assert.DoesNotContain(920m.ToString("N2"), pages[0].Text);
    }

    [Fact]
    public void CustomerStatementShowsCustomerRowsAndClosingBalance()
    {
        // An invoice of 230 followed by a receipt of 100 leaves a running balance of 130, which
        // should appear as the closing figure.
        var rows = new List<GetCustomerAccountsReceivableLedger.Row>
        {
            new(new DateTime(2026, 3, 5, 10, 0, 0, DateTimeKind.Utc), "JNL000001", "INV00000042", 230m, 0m, 230m),
            new(new DateTime(2026, 3, 20, 10, 0, 0, DateTimeKind.Utc), "JNL000002", "RCT00000007", 0m, 100m, 130m),
        };

        var text = TextOf(CustomerStatementPdfBuilder.Build(Company, "CUS001", "ACME STORES", rows, null, null));

        Assert.Contains("STATEMENT", text);
        Assert.Contains("CUS001", text);
        Assert.Contains("ACME", text);
        Assert.Contains("INV00000042", text);
        Assert.Contains("RCT00000007", text);
        Assert.Contains(130m.ToString("N2"), text);
        Assert.Contains("CLOSING", text);
    }

    [Fact]
    public void CapitecStatementKeepsTheAmountOfARowWithAFeeAboveTenRand()
    {
        // Hand-builds an A4-sized page in points with the built-in Helvetica font, so the test
        // needs no sample file.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(595, 842);
        page.AddText("Transaction History", 10, new PdfPoint(40, 800), font);
        // A deposit row carrying both an amount and a fee, followed by a row whose amount and
        // balance use space as a thousands separator.
        page.AddText("05/03/2026 Cash Deposit 5000.00 -25.00 12345.67", 10, new PdfPoint(40, 780), font);
        page.AddText("06/03/2026 Transfer Ref 12345 1 500.00 13 845.67", 10, new PdfPoint(40, 760), font);

        var result = new ParseCapitecBankStatementPdf().Execute(builder.Build());

        // The fee becomes its own line, which gives three amounts from two rows, and "1 500.00"
        // parses as 1500.00.
        Assert.Equal([5000.00m, -25.00m, 1500.00m], result.Lines.Select(l => l.Amount));
        Assert.Equal("FEE", result.Lines[1].Reference);
        // The trailing amounts are stripped from the description, so the reference digits inside
        // the text stay in it.
        Assert.Equal("Transfer Ref 12345", result.Lines[2].Description);
    }
}
