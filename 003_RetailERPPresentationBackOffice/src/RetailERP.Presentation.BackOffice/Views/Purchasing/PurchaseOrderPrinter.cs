/*
 * Builds and prints a multi-page purchase order through WPF printing. PrintDirect asks for
 * confirmation and a printer, then loads company details. BuildFixedDocument turns the order into
 * a flat list of PrintItem rows (data lines, subtotal, optional notes, footer) and lays them onto
 * fixed pages. Each page is drawn into a DrawingVisual in this order: a header (full on page 1,
 * short later), the column header, as many items as fit, then a page number. Every Draw method
 * takes y by ref and advances it by the height it used, and Height must report the same amounts so
 * page breaks match what is drawn.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public static class PurchaseOrderPrinter
{
    /// <summary>
    /// Page size and margins are in WPF device-independent units (1/96 inch). ML serves as both the
    /// left and right margin, so content spans ML to ML + CW.
    /// </summary>
    private const double PageW = 793.7;
    private const double PageH = 1122.5;
    private const double ML    = 48;
    private const double MT    = 36;
    private const double MB    = 36;
    private const double CW    = PageW - ML * 2;   // 697.7 content width

    /// <summary>
    /// Vertical sizes of each printed element. DrawItem advances y by these, and Height reports the
    /// same values for the fit check.
    /// </summary>
    private const double ColHdrH = 18;
    private const double RowH    = 16;
    private const double TotalH  = 20;
    private const double SpacerH = 10;
    private const double FooterH = 22;
    private const double PageFtr = 16;

    /// <summary>
    /// Left edges and widths of the five table columns, matched by index. Each CX[i] + CWd[i]
    /// equals CX[i+1] (48 + 90 = 138, 138 + 297.7 = 435.7, and so on), and the last column ends at
    /// 615.7 + 130 = 745.7, which is ML + CW. Left-aligned cells start at CX + 4; right-aligned
    /// ones end at CX + CWd - 4.
    /// </summary>
    private static readonly double[] CX  = { 48, 138, 435.7, 505.7, 615.7 };
    private static readonly double[] CWd = {  90,  297.7,   70,   110,   130 };

    private static readonly System.Windows.Media.Color Navy =
        System.Windows.Media.Color.FromRgb(30, 58, 95);
    private static readonly System.Windows.Media.Color LightBlue =
        System.Windows.Media.Color.FromRgb(220, 230, 242);
    /// <summary>
    /// Translucent fill (alpha 22 of 255), so alternate rows are only lightly shaded.
    /// </summary>
    private static readonly System.Windows.Media.Color Stripe =
        System.Windows.Media.Color.FromArgb(22, 200, 200, 220);

    // ── Public entry point ────────────────────────────────────────────────

    public static void PrintDirect(
        RetailERP.Application.Dtos.PurchaseOrderListItemDto header,
        RetailERP.Application.Dtos.PurchaseOrderDetailsDto details)
    {
        // There are two cancel points, this Yes/No box and the printer dialog. If either is
        // declined, nothing is loaded or built.
        var confirm = System.Windows.MessageBox.Show(
            $"Send Purchase Order {header.PurchaseOrderNumber} to printer?",
            "Print Purchase Order",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (confirm != System.Windows.MessageBoxResult.Yes)
            return;

        var pd = new System.Windows.Controls.PrintDialog();
        if (pd.ShowDialog() != true)
            return;

        // Company details are read only after a printer is chosen. LoadCompanySettings never
        // throws; it falls back to a default header instead.
        var company  = LoadCompanySettings();
        var document = BuildFixedDocument(company, header, details);
        // The second argument is the job description shown in the print queue.
        pd.PrintDocument(document.DocumentPaginator, $"PO {header.PurchaseOrderNumber}");
    }

    // ── Fixed document builder ────────────────────────────────────────────

    private static System.Windows.Documents.FixedDocument BuildFixedDocument(
        CompanyHeader                           company,
        RetailERP.Application.Dtos.PurchaseOrderListItemDto  header,
        RetailERP.Application.Dtos.PurchaseOrderDetailsDto   details)
    {
        var tfNormal = new System.Windows.Media.Typeface("Segoe UI");
        var tfBold   = new System.Windows.Media.Typeface(
            new System.Windows.Media.FontFamily("Segoe UI"),
            System.Windows.FontStyles.Normal,
            System.Windows.FontWeights.Bold,
            System.Windows.FontStretches.Normal);

        // ── Build item list ───────────────────────────────────────────────
        var items      = new System.Collections.Generic.List<PrintItem>();
        // Running sum of quantity times unit cost over all lines. No VAT is added, which matches
        // the subtotal label.
        decimal lineTotal = 0;

        for (var i = 0; i < details.Lines.Count; i++)
        {
            var line        = details.Lines[i];
            var lineTotalAmt = line.Quantity * line.UnitCost;
            lineTotal       += lineTotalAmt;

            // Quantity uses invariant formatting with up to two decimals (3 prints as "3", 2.5 as
            // "2.5"), while the money columns use N2 under the current culture. Odd indices are
            // striped, so with four lines the second and fourth are shaded.
            items.Add(new PrintItem(ItemKind.DataRow,
                C0: line.ProductSku,
                C1: line.Notes ?? string.Empty,
                C2: line.Quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                C3: $"R {line.UnitCost:N2}",
                C4: $"R {lineTotalAmt:N2}",
                Striped: (i % 2) == 1));
        }

        // Subtotal row
        items.Add(new PrintItem(ItemKind.TotalRow,
            C0: $"SUBTOTAL (excl VAT):   R {lineTotal:N2}",
            C1: "", C2: "", C3: "", C4: ""));

        // Notes
        if (!string.IsNullOrWhiteSpace(details.Notes))
        {
            // Notes get a spacer, a heading and one body line, but only when the order has
            // non-blank notes. DrawText trims the body to a single line.
            items.Add(new PrintItem(ItemKind.Spacer, C0: ""));
            items.Add(new PrintItem(ItemKind.NotesHeader, C0: ""));
            items.Add(new PrintItem(ItemKind.NotesBody, C0: details.Notes));
        }

        // Footer
        items.Add(new PrintItem(ItemKind.Spacer, C0: ""));
        // The footer is always the last item, and the pagination loop never breaks before it.
        items.Add(new PrintItem(ItemKind.Footer,
            C0: $"{company.TradingName}  |  Printed by Silica Accounts Lite  |  {System.DateTime.Now:dd MMM yyyy  HH:mm}"));

        // ── Paginate and render pages ─────────────────────────────────────
        var doc     = new System.Windows.Documents.FixedDocument();
        // i2 is shared by both loops. The inner loop stops at the first item that does not fit,
        // and the next outer pass starts a new page from that same item.
        var pageNum = 0;
        var i2      = 0;

        while (i2 < items.Count)
        {
            pageNum++;

            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var y        = MT;
                // Items must end above this line: 1122.5 - 36 - 16 = 1070.5. That leaves room for
                // the page number drawn at PageH - MB + 4.
                var usableY  = PageH - MB - PageFtr;

                if (pageNum == 1)
                    DrawPage1Header(dc, company, header, tfNormal, tfBold, ref y);
                else
                    DrawContinuationHeader(dc, header.PurchaseOrderNumber, pageNum, tfBold, ref y);

                DrawTableHeader(dc, tfBold, ref y);

                for (; i2 < items.Count; i2++)
                {
                    var item = items[i2];
                    // Footer is exempt from the fit check, so it lands on the page where it is
                    // reached even if its 30 units run past usableY. Any other item that would
                    // cross the limit ends the page and is drawn first on the next.
                    if (item.Kind != ItemKind.Footer && y + Height(item) > usableY)
                        break;
                    DrawItem(dc, item, tfNormal, tfBold, ref y);
                }

                DrawText(dc, $"Page {pageNum}", tfNormal, 8,
                    System.Windows.Media.Brushes.Gray,
                    PageW / 2, PageH - MB + 4, centered: true);
            }

            // The finished visual is wrapped at full page size inside a FixedPage. PageContent
            // takes that page through IAddChild before it is appended to the document.
            var host = new Printing.VisualHost(dv) { Width = PageW, Height = PageH };
            var fp   = new System.Windows.Documents.FixedPage { Width = PageW, Height = PageH };
            fp.Children.Add(host);

            var pc = new System.Windows.Documents.PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }

        return doc;
    }

    // ── Page 1 header block ───────────────────────────────────────────────

    private static void DrawPage1Header(
        System.Windows.Media.DrawingContext dc,
        CompanyHeader  company,
        RetailERP.Application.Dtos.PurchaseOrderListItemDto header,
        System.Windows.Media.Typeface tfNormal,
        System.Windows.Media.Typeface tfBold,
        ref double y)
    {
        // Lays out two columns. The left side moves y down through the company name, address lines
        // and PO details. The right side (title, print time, supplier) is drawn at fixed offsets
        // from titleY and leftY without moving y, so the final y is set by the left column alone.
        var dividerX = ML + CW / 2;   // centre of usable area = 396.85
        var titleY   = y;

        // Left: company trading name + address lines
        DrawText(dc, company.TradingName, tfBold, 14, new System.Windows.Media.SolidColorBrush(Navy), ML, y, maxWidth: CW * 0.55);
        // TotalH is reused as the gap under the 14pt name.
        y += TotalH;

        var companyLines = GetCompanyLines(company);
        foreach (var cl in companyLines)
        {
            DrawText(dc, cl, tfNormal, 9, System.Windows.Media.Brushes.DimGray, ML, y, maxWidth: CW * 0.55);
            y += 13;
        }

        // Right: PURCHASE ORDER title + printed date (right-aligned at content right edge)
        var rightX  = ML + CW;  // 745.7
        DrawText(dc, "PURCHASE ORDER", tfBold, 14, new System.Windows.Media.SolidColorBrush(Navy), rightX, titleY, rightAligned: true);
        // The print time is placed FooterH (22) units below the title.
        DrawText(dc, $"Printed: {System.DateTime.Now:dd MMM yyyy  HH:mm}", tfNormal, 9,
            System.Windows.Media.Brushes.DimGray, rightX, titleY + FooterH, rightAligned: true);

        y += 8;

        // Separator *after* title block
        dc.DrawLine(
            new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(Navy), 1.5),
            new System.Windows.Point(ML, y),
            new System.Windows.Point(ML + CW, y));

        y += SpacerH;

        // PO details left column
        var leftY = y;
        // With a supplier reference the left block takes 18 + 13 + 13 + 13 = 57 units, otherwise
        // 44. Either way it reaches past the supplier lines at leftY + 16 and leftY + 29.
        DrawText(dc, $"PO Number:    {header.PurchaseOrderNumber}", tfBold, 11, new System.Windows.Media.SolidColorBrush(Navy), ML, y, maxWidth: dividerX - ML);
        y += ColHdrH;
        DrawText(dc, $"Order Date:    {header.OrderDateUtc.ToLocalTime():dd MMM yyyy}", tfNormal, 9, System.Windows.Media.Brushes.Black, ML, y, maxWidth: dividerX - ML);
        y += 13;
        DrawText(dc, $"Status:          {header.Status}", tfNormal, 9, System.Windows.Media.Brushes.Black, ML, y, maxWidth: dividerX - ML);
        y += 13;
        if (!string.IsNullOrWhiteSpace(header.SupplierReference))
        {
            DrawText(dc, $"Supplier Ref:  {header.SupplierReference}", tfNormal, 9, System.Windows.Media.Brushes.Black, ML, y, maxWidth: dividerX - ML);
            y += 13;
        }

        // Supplier details, right-aligned at content right edge
        DrawText(dc, "SUPPLIER", tfBold, 10, new System.Windows.Media.SolidColorBrush(Navy), rightX, leftY, rightAligned: true);
        DrawText(dc, $"Code:   {header.SupplierCode}", tfNormal, 9, System.Windows.Media.Brushes.Black, rightX, leftY + 16, rightAligned: true);
        DrawText(dc, $"Name:   {header.SupplierName}", tfNormal, 9, System.Windows.Media.Brushes.Black, rightX, leftY + 29, rightAligned: true);

        // Extra gap before the table header, which BuildFixedDocument draws next.
        y += 12;
    }

    /// <summary>
    /// Lazily yields only non-blank parts, in a fixed order, with city, province and postal code
    /// merged onto one line. If every field is blank, nothing is yielded and only the trading name
    /// shows.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> GetCompanyLines(CompanyHeader c)
    {
        if (!string.IsNullOrWhiteSpace(c.AddressLine1))
            yield return c.AddressLine1;
        if (!string.IsNullOrWhiteSpace(c.AddressLine2))
            yield return c.AddressLine2;

        var cityLine = JoinNonEmpty(", ", c.City, c.Province, c.PostalCode);
        if (!string.IsNullOrWhiteSpace(cityLine))
            yield return cityLine;

        if (!string.IsNullOrWhiteSpace(c.Telephone))
            yield return $"Tel: {c.Telephone}";
        if (!string.IsNullOrWhiteSpace(c.Email))
            yield return $"Email: {c.Email}";
        if (!string.IsNullOrWhiteSpace(c.VatNumber))
            yield return $"VAT No: {c.VatNumber}";
    }

    /// <summary>
    /// Short header for pages 2 onward: one bold line plus a thin rule, advancing y by 16 + 8 = 24.
    /// </summary>
    private static void DrawContinuationHeader(
        System.Windows.Media.DrawingContext dc,
        string poNumber, int pageNum,
        System.Windows.Media.Typeface tfBold,
        ref double y)
    {
        DrawText(dc, $"PURCHASE ORDER  {poNumber}   (continued)   Page {pageNum}", tfBold, 10,
            new System.Windows.Media.SolidColorBrush(Navy), ML, y, maxWidth: CW);
        y += 16;
        dc.DrawLine(
            new System.Windows.Media.Pen(System.Windows.Media.Brushes.DarkGray, 0.6),
            new System.Windows.Point(ML, y),
            new System.Windows.Point(ML + CW, y));
        y += 8;
    }

    // ── Table column header ───────────────────────────────────────────────

    private static void DrawTableHeader(
        System.Windows.Media.DrawingContext dc,
        System.Windows.Media.Typeface tfBold,
        ref double y)
    {
        // Drawn on every page, so continued rows keep their column titles. The labels use the same
        // x positions as DrawItem's data cells.
        dc.DrawRectangle(
            new System.Windows.Media.SolidColorBrush(Navy), null,
            new System.Windows.Rect(ML, y, CW, ColHdrH));

        DrawText(dc, "SKU",         tfBold, 9, System.Windows.Media.Brushes.White, CX[0] + 4, y + 4);
        DrawText(dc, "DESCRIPTION", tfBold, 9, System.Windows.Media.Brushes.White, CX[1] + 4, y + 4);
        DrawText(dc, "QTY",         tfBold, 9, System.Windows.Media.Brushes.White, CX[2] + CWd[2] - 4, y + 4, rightAligned: true);
        DrawText(dc, "UNIT COST",   tfBold, 9, System.Windows.Media.Brushes.White, CX[3] + CWd[3] - 4, y + 4, rightAligned: true);
        DrawText(dc, "LINE TOTAL",  tfBold, 9, System.Windows.Media.Brushes.White, CX[4] + CWd[4] - 4, y + 4, rightAligned: true);

        y += ColHdrH;
    }

    // ── Item renderer ─────────────────────────────────────────────────────

    private static void DrawItem(
        System.Windows.Media.DrawingContext dc,
        PrintItem item,
        System.Windows.Media.Typeface tfNormal,
        System.Windows.Media.Typeface tfBold,
        ref double y)
    {
        // Each case must advance y by exactly what Height returns for that kind. Otherwise the fit
        // check in BuildFixedDocument would place items past the bottom limit.
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.DataRow:
                if (item.Striped)
                    dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(Stripe), null,
                        new System.Windows.Rect(ML, y, CW, RowH));

                // SKU and description are cut to their column width less 8 and end in an ellipsis.
                // The right-aligned numeric cells have no width limit.
                DrawText(dc, item.C0, tfBold,   9, System.Windows.Media.Brushes.Black, CX[0] + 4,       y + 2, maxWidth: CWd[0] - 8);
                DrawText(dc, item.C1, tfNormal, 9, System.Windows.Media.Brushes.Black, CX[1] + 4,       y + 2, maxWidth: CWd[1] - 8);
                DrawText(dc, item.C2, tfNormal, 9, System.Windows.Media.Brushes.Black, CX[2] + CWd[2] - 4, y + 2, rightAligned: true);
                DrawText(dc, item.C3, tfNormal, 9, System.Windows.Media.Brushes.Black, CX[3] + CWd[3] - 4, y + 2, rightAligned: true);
                DrawText(dc, item.C4, tfNormal, 9, System.Windows.Media.Brushes.Black, CX[4] + CWd[4] - 4, y + 2, rightAligned: true);
                y += RowH;
                break;

            case ItemKind.TotalRow:
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(LightBlue), null,
                    new System.Windows.Rect(ML, y, CW, TotalH));
                // The subtotal text spans the whole row, right-aligned at the table's right edge;
                // the other cells of a TotalRow stay empty.
                DrawText(dc, item.C0, tfBold, 10, System.Windows.Media.Brushes.Black,
                    ML + CW - 4, y + 4, rightAligned: true);
                y += TotalH;
                break;

            case ItemKind.NotesHeader:
                DrawText(dc, "Notes:", tfBold, 9, System.Windows.Media.Brushes.Black, ML, y);
                y += RowH - 2;
                break;

            case ItemKind.NotesBody:
                DrawText(dc, item.C0, tfNormal, 9, System.Windows.Media.Brushes.Black,
                    ML + 8, y, maxWidth: CW - 8);
                y += RowH - 2;
                break;

            case ItemKind.Footer:
                // 4 + 4 + FooterH here matches Height's Footer value of 30.
                y += 4;
                dc.DrawLine(
                    new System.Windows.Media.Pen(System.Windows.Media.Brushes.LightGray, 0.5),
                    new System.Windows.Point(ML, y),
                    new System.Windows.Point(ML + CW, y));
                y += 4;
                DrawText(dc, item.C0, tfNormal, 9, System.Windows.Media.Brushes.Gray,
                    PageW / 2, y, centered: true);
                y += FooterH;
                break;
        }
    }

    /// <summary>
    /// Heights used by the page fit check. The default 0 covers any kind without a listed size.
    /// </summary>
    private static double Height(PrintItem item) => item.Kind switch
    {
        ItemKind.DataRow     => RowH,
        ItemKind.TotalRow    => TotalH,
        ItemKind.Spacer      => SpacerH,
        ItemKind.NotesHeader => RowH - 2,
        ItemKind.NotesBody   => RowH - 2,
        ItemKind.Footer      => 4 + 4 + FooterH,
        _                    => 0
    };

    // ── Shared helpers ────────────────────────────────────────────────────

    private static CompanyHeader LoadCompanySettings()
    {
        // Opens its own short-lived context, reads the earliest-created CompanySettings row
        // without tracking, and maps it to a CompanyHeader. If no row exists, or anything throws
        // while resolving the connection or querying, a header with a default trading name and no
        // address is returned, so printing can go on.
        try
        {
            var connectionString = RetailERP.Infrastructure.Configuration.RetailErpConnectionStringResolver.Resolve(
                configuredConnectionString: null,
                baseDirectory: System.AppContext.BaseDirectory);

            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailERP.Infrastructure.Persistence.RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            using var db = new RetailERP.Infrastructure.Persistence.RetailErpDbContext(options);
            // Ordering by CreatedUtc keeps the choice stable when several settings rows exist.
            var row = System.Linq.Queryable.OrderBy(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.CompanySettings), x => x.CreatedUtc).FirstOrDefault();

            return row != null
                ? new CompanyHeader(row.TradingName, row.AddressLine1, row.AddressLine2,
                                    row.City, row.Province, row.PostalCode,
                                    row.Telephone, row.Email, row.VatNumber)
                : new CompanyHeader("Silica Accounts Lite", null, null, null, null, null, null, null, null);
        }
        catch
        {
            return new CompanyHeader("Silica Accounts Lite", null, null, null, null, null, null, null, null);
        }
    }

    private static void DrawText(
        System.Windows.Media.DrawingContext dc,
        string text,
        System.Windows.Media.Typeface typeface,
        double emSize,
        System.Windows.Media.Brush brush,
        double x,
        double y,
        bool rightAligned = false,
        bool centered = false,
        double maxWidth = 0)
    {
        // Null or empty text draws nothing, so optional fields can be passed without checks.
        if (string.IsNullOrEmpty(text))
            return;

        var ft = new System.Windows.Media.FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            emSize,
            brush,
            pixelsPerDip: 1.0);

        // Width limits apply only to left-aligned text, which is then held to one line and ends in
        // an ellipsis. Right-aligned and centred text ignore maxWidth, because their position
        // comes from the full measured width.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth  = maxWidth;
            ft.MaxLineCount  = 1;
            ft.Trimming      = System.Windows.TextTrimming.CharacterEllipsis;
        }

        // x is the right edge for right-aligned text and the midpoint for centred text. For
        // example, a label 40 units wide, right-aligned at 745.7, starts at 705.7.
        double drawX = rightAligned ? x - ft.Width
                     : centered     ? x - ft.Width / 2
                     : x;

        dc.DrawText(ft, new System.Windows.Point(drawX, y));
    }

    /// <summary>
    /// Drops null or blank parts and trims the rest before joining. With ", " as the separator,
    /// ("A", null, " B ") gives "A, B", and all-blank input gives an empty string.
    /// </summary>
    private static string JoinNonEmpty(string sep, params string[] parts)
    {
        var filtered = new System.Collections.Generic.List<string>();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p))
                filtered.Add(p.Trim());
        return string.Join(sep, filtered);
    }

    /// <summary>
    /// Company details printed on page 1 and in the footer. Any field may be null: DrawText skips a
    /// null trading name, and GetCompanyLines skips blank address fields.
    /// </summary>
    private sealed record CompanyHeader(
        string TradingName,
        string? AddressLine1,
        string? AddressLine2,
        string? City,
        string? Province,
        string? PostalCode,
        string? Telephone,
        string? Email,
        string? VatNumber = null);

    /// <summary>
    /// Kinds of rows in the flattened print list. Each has a fixed height in Height and a case in
    /// DrawItem.
    /// </summary>
    private enum ItemKind
    {
        DataRow,
        TotalRow,
        NotesHeader,
        NotesBody,
        Spacer,
        Footer
    }

    /// <summary>
    /// One entry of the print list. C0 to C4 hold the five table cells for data rows, other kinds
    /// use only C0, and Striped is read only for data rows.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string C0   = "",
        string C1   = "",
        string C2   = "",
        string C3   = "",
        string C4   = "",
        bool   Striped = false);
}
