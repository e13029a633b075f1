/*
 * Renders a list of fixed assets as an A4 PDF register and writes it to disk, optionally letting
 * the user choose the path first. ExportWithDialog asks for a file name, passes the assets to
 * Export, then confirms with a message box. Export draws a title block, one header band, one row
 * per asset sorted by asset number, and a totals line. The company name in the title comes from
 * the earliest company settings row in the database, with a fixed fallback when the lookup gives
 * nothing or fails. Trim cuts cell text to fixed lengths so that it stays inside its column.
 */
using Microsoft.EntityFrameworkCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.UseCases.FixedAssets;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace RetailERP.Presentation.BackOffice.Views.FixedAssets;

public static class FixedAssetRegisterPdfExporter
{
    public static void Export(IReadOnlyList<FixedAssetDto> assets, string filePath)
    {
        // Empty input is refused before any database or file work, so a blank PDF is never
        // written.
        if (assets.Count == 0)
            throw new InvalidOperationException("No assets to export.");

        var companyName = LoadCompanyName();
        var document = new PdfDocument();
        document.Info.Title = "Fixed Asset Register";
        document.Info.Author = "Silica Accounts Lite";

        var page = document.AddPage();
        page.Size = PdfSharpCore.PageSize.A4;
        var gfx = XGraphics.FromPdfPage(page);

        var titleFont = new XFont("Segoe UI", 16, XFontStyle.Bold);
        var headerFont = new XFont("Segoe UI", 9, XFontStyle.Bold);
        var cellFont = new XFont("Segoe UI", 8, XFontStyle.Regular);
        var smallFont = new XFont("Segoe UI", 8, XFontStyle.Regular);
        // y is the running vertical position in points from the top, and each drawn block advances
        // it.
        double y = 40d;

        gfx.DrawString(companyName, titleFont, XBrushes.DarkSlateBlue, new XPoint(40, y));
        y += 22;
        gfx.DrawString("Fixed Asset Register", headerFont, XBrushes.Black, new XPoint(40, y));
        y += 16;
        gfx.DrawString($"Printed: {DateTime.Now:dd MMM yyyy HH:mm}", smallFont, XBrushes.Gray, new XPoint(40, y));
        y += 24;

        string[] headers = ["Asset No", "Description", "Category", "Cost", "Accum Dep", "NBV", "Status"];
        // Widths line up with headers by index and total 516 points, so the table spans x 40 to
        // 556.
        double[] colW = [52, 150, 78, 58, 58, 58, 62];
        // The band starts 2 points above y and is 16 points tall, covering the 14-point header
        // text rectangles.
        gfx.DrawRectangle(XBrushes.DarkSlateBlue, 40, y - 2, colW.Sum(), 16);
        double x = 40d;
        for (var h = 0; h < headers.Length; h++)
        {
            gfx.DrawString(headers[h], headerFont, XBrushes.White,
                new XRect(x + 2, y, colW[h] - 4, 14), XStringFormats.CenterLeft);
            x += colW[h];
        }

        y += 18;
        foreach (var a in assets.OrderBy(a => a.AssetNumber))
        {
            // A new page starts when the cursor passes 60 points above the bottom edge; later rows
            // restart at y 40 without repeating the header band.
            if (y > page.Height - 60)
            {
                page = document.AddPage();
                page.Size = PdfSharpCore.PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                y = 40d;
            }

            // Description is limited to 28 characters and category text to 16; amounts use
            // invariant N2 formatting, so 12500.5 becomes 12,500.50.
            string[] cells =
            [
                a.AssetNumber,
                Trim(a.Description, 28),
                Trim(FixedAssetCategoryDefaults.Describe(a.Category), 16),
                a.AcquisitionCost.ToString("N2", System.Globalization.CultureInfo.InvariantCulture),
                a.TotalAccumulatedDepreciation.ToString("N2", System.Globalization.CultureInfo.InvariantCulture),
                a.NetBookValue.ToString("N2", System.Globalization.CultureInfo.InvariantCulture),
                a.Status.ToString()
            ];
            x = 40d;
            for (var i = 0; i < cells.Length; i++)
            {
                gfx.DrawString(cells[i], cellFont, XBrushes.Black,
                    new XRect(x + 2, y, colW[i] - 4, 12), XStringFormats.CenterLeft);
                x += colW[i];
            }

            y += 14;
        }

        y += 10;
        // Totals are summed over the whole input list, not taken from the drawn rows.
        var totalCost = assets.Sum(a => a.AcquisitionCost);
        var totalNbv = assets.Sum(a => a.NetBookValue);
        gfx.DrawString($"Totals — {assets.Count} assets | Cost R {totalCost:N2} | NBV R {totalNbv:N2}",
            headerFont, XBrushes.Black, new XPoint(40, y));

        // FileMode.Create replaces any existing file at the path.
        using var stream = File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        document.Save(stream, false);
    }

    public static void ExportWithDialog(IReadOnlyList<FixedAssetDto> assets, System.Windows.Window owner)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = $"FixedAssetRegister_{DateTime.Now:yyyyMMdd}.pdf"
        };
        // ShowDialog returns a nullable bool, so cancel or close (false or null) leaves without
        // exporting.
        if (dialog.ShowDialog(owner) != true)
            return;

        // An exception from Export reaches the caller, and the confirmation is then not shown.
        Export(assets, dialog.FileName);
        System.Windows.MessageBox.Show(owner, $"Asset register exported to:\n{dialog.FileName}", "Export PDF",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private static string LoadCompanyName()
    {
        try
        {
            var connectionString = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;
            using var db = new RetailErpDbContext(options);
            // Takes the trading name of the oldest settings row; a missing row or a null name
            // gives the fallback.
            return db.CompanySettings
                       .AsNoTracking()
                       .OrderBy(x => x.CreatedUtc)
                       .Select(x => x.TradingName)
                       .FirstOrDefault()
                   ?? "Silica Accounts Lite";
        }
        catch
        {
            // A failure while resolving the connection or querying falls back to the default name,
            // so the export still goes ahead.
            return "Silica Accounts Lite";
        }
    }

    /// <summary>
    /// Keeps at most max characters: a longer value is cut to max minus one and an ellipsis is
    /// added, so a 30-character value with max 28 becomes 27 characters plus "…".
    /// </summary>
    private static string Trim(string value, int max)
        => value.Length <= max ? value : value[..(max - 1)] + "…";
}
