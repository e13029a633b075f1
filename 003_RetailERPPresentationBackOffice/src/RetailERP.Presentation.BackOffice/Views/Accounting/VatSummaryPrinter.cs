/*
 * Prints a one-page VAT201 summary. PrintDirect asks the user to confirm and pick a printer, then
 * loads the company header and passes it with the summary Result to BuildFixedDocument. That
 * method turns the figures into an ordered list of PrintItem records and draws the banner and each
 * item onto one DrawingVisual. A shared y cursor is passed by ref through DrawDocumentHeader and
 * Draw, and the visual is wrapped in a FixedPage inside a one-page FixedDocument. All text goes
 * through DrawText, and every position comes from the layout constants below in device-independent
 * pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using static RetailERP.Application.UseCases.Accounting.GetVatSummary;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Builds a FixedDocument from VAT201 summary data and routes it through
/// a standard Windows PrintDialog → PrintDocument(paginator, desc).
/// </summary>
public static class VatSummaryPrinter
{
    // ── Page geometry ─────────────────────────────────────────────────────
    private const double PageW    = 793.7;  // A4 px at 96 dpi
    /// <summary>
    /// 297 mm at 96 dpi. With PageW this is the A4 size given to both the FixedPage and the visual
    /// host.
    /// </summary>
    private const double PageH    = 1122.5;
    private const double ML       = 48;     // margin left
    private const double MT       = 36;     // margin top
    private const double MB       = 36;     // margin bottom

    /// <summary>
    /// ML is used for both the left and the right margin, so changing ML narrows the content from
    /// both sides.
    /// </summary>
    private const double CW       = PageW - ML * 2;  // content width = 697.7

    private const double BoxCodeW = 38;
    /// <summary>
    /// LabelX is measured from x = 0, not from ML. Labels start at LabelX + 4 = 90, while box tags
    /// run from ML = 48 to 84.
    /// </summary>
    private const double LabelX   = BoxCodeW + 48;
    private const double LabelW   = 420;
    /// <summary>
    /// 48 + 697.7 = 745.7. Amounts are right-aligned to ValueRX - 4 = 741.7.
    /// </summary>
    private const double ValueRX  = ML + CW;         // right edge

    /// <summary>
    /// Draw advances the y cursor by these heights, one per item kind. SubtotH also sets the gap
    /// below the company name in the header.
    /// </summary>
    private const double SecHdrH  = 22;
    private const double LabelH   = 18;
    private const double SubtotH  = 20;
    private const double NetH     = 26;
    private const double SpacerH  = 12;
    private const double FooterH  = 22;
    /// <summary>
    /// The page number is drawn at PageH - 2 × PageFtr = 1090.5, whatever the cursor position.
    /// </summary>
    private const double PageFtr  = 16;

    // ── Colors ────────────────────────────────────────────────────────────
    private static readonly Color Navy      = Color.FromRgb(30, 58, 95);
    private static readonly Color LightBlue = Color.FromRgb(220, 230, 242);
    /// <summary>
    /// An alpha of 22 out of 255 makes the stripe a faint tint over the white page.
    /// </summary>
    private static readonly Color Stripe    = Color.FromArgb(22, 200, 200, 220);
    private static readonly Color BoxTagBg  = Color.FromRgb(240, 245, 255);

    // ── PrintItem kinds ───────────────────────────────────────────────────
    private enum ItemKind
    {
        /// <summary>
        /// Each kind selects one case in Draw, which sets both what is painted and how far y
        /// advances.
        /// </summary>
        SectionHeader,
        LabelRow,
        SubtotalRow,
        NetRow,
        Spacer,
        Footer,
    }

    /// <summary>
    /// Draw reads only the fields its kind needs. BoxCode is used only by LabelRow, because NetRow
    /// draws a fixed "NET" tag, and IsPositive is read only by NetRow.
    /// </summary>
    private sealed record PrintItem(
        ItemKind Kind,
        string   BoxCode       = "",
        string   Label         = "",
        string   Value         = "",
        bool     Striped       = false,
        bool     IsPositive    = true);

    // ── Entry ─────────────────────────────────────────────────────────────

    public static void PrintDirect(Result result)
    {
        // If the user answers No, the method returns before the printer dialog opens or the
        // database is touched.
        var confirm = MessageBox.Show(
            $"Send VAT201 Summary to printer?\n" +
            $"{result.FromDate:dd MMM yyyy} – {result.ToDate:dd MMM yyyy}",
            "Print VAT201 Summary",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;

        var dialog = new PrintDialog();
        // ShowDialog returns a bool?. Cancel gives false and closing may give null, and both end
        // the method.
        if (dialog.ShowDialog() != true)
            return;

        // Settings are loaded only after a printer is chosen. LoadCompanySettings never throws, so
        // printing always goes ahead.
        var company  = LoadCompanySettings();
        var document = BuildFixedDocument(company, result);
        dialog.PrintDocument(
            document.DocumentPaginator,
            "VAT201 Summary");
    }

    // ── Build FixedDocument ───────────────────────────────────────────────

    private static FixedDocument BuildFixedDocument(
        CompanyHeader company,
        Result        result)
    {
        // Both typefaces are passed down to every drawing call, so the page uses only these two
        // faces.
        var tfNormal = new Typeface("Segoe UI");
        var tfBold   = new Typeface(
            new FontFamily("Segoe UI"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        // Build full item list ──────────────────────────────────────────
        var items = new List<PrintItem>
        {
            new(ItemKind.SectionHeader, Label: "OUTPUT TAX  (Sales)"),
            new(ItemKind.LabelRow, BoxCode: "1",
                Label: "Standard-rated supplies (incl VAT)",
                Value: $"R {result.StandardRatedSalesIncl:N2}"),
            new(ItemKind.LabelRow, BoxCode: "2",
                Label: "Zero-rated supplies",
                Value: $"R {result.ZeroRatedSales:N2}", Striped: true),
            new(ItemKind.LabelRow, BoxCode: "3",
                Label: "Exempt supplies",
                Value: $"R {result.ExemptSales:N2}"),
            new(ItemKind.LabelRow, BoxCode: "4",
                Label: "Output tax on standard-rated supplies",
                Value: $"R {result.OutputTaxStandard:N2}", Striped: true),
            new(ItemKind.SubtotalRow,
                Label: "NET VAT Output  (VAT Output account 2200)",
                Value: $"R {result.VatOutputNet:N2}"),
            new(ItemKind.Spacer),

            new(ItemKind.SectionHeader, Label: "INPUT TAX  (Purchases)"),
            new(ItemKind.LabelRow, BoxCode: "5",
                Label: "Creditable input tax (VAT on purchases)",
                Value: $"R {result.InputTaxCreditable:N2}"),
            new(ItemKind.SubtotalRow,
                Label: "NET VAT Input  (VAT Input account 2210)",
                Value: $"R {result.VatInputNet:N2}"),
            new(ItemKind.Spacer),

            new(ItemKind.NetRow, BoxCode: "NET",
                Label: result.VatNetPayable >= 0
                    ? "NET VAT PAYABLE  (Box 4 minus Box 5)  —  owed to SARS"
                    : "NET VAT REFUND DUE  (Box 4 minus Box 5)  —  claimable from SARS",
                Value: $"R {result.VatNetPayable:N2}",
                IsPositive: result.VatNetPayable < 0),

            new(ItemKind.Spacer),
            new(ItemKind.Footer,
                Label: $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}  |  " +
                       $"This is a working document — transfer figures to SARS eFiling VAT201"),
        };

        // ── Render DrawingVisual → FixedPage ─────────────────────────────
        const double page1 = PageW;
        // page1 and page2 are the page width and height. Only one page is produced, and items are
        // never split across pages.
        const double page2 = PageH;

        // The whole page goes into this one visual. The context must close at the end of the using
        // block before the visual is hosted, because drawing is committed on close.
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // y starts at the top margin and each call advances it, so the order of calls sets the
            // vertical order.
            double y = MT;

            DrawDocumentHeader(dc, company, result.FromDate, result.ToDate,
                tfNormal, tfBold, ref y);

            // Items are drawn in list order. For the net row, a VatNetPayable of -150.00 selects
            // the refund label with IsPositive true, which draws green. A value of 0 or more
            // selects the payable label in dark red.
            foreach (var item in items)
                Draw(dc, item, tfNormal, tfBold, ref y);

            // Drawn at the fixed bottom position, so it does not depend on how far the content
            // reached.
            DrawText(dc, "Page 1", tfNormal, 8, Brushes.Gray,
                page1 / 2, page2 - PageFtr * 2, centered: true);
        }

        // The host is sized to the full page so the visual's coordinates map one-to-one onto page
        // coordinates.
        var host = new Printing.VisualHost(dv) { Width = page1, Height = page2 };
        var fp = new FixedPage { Width = page1, Height = page2 };
        fp.Children.Add(host);

        // PageContent accepts its FixedPage through IAddChild.AddChild.
        var pc = new PageContent();
        ((System.Windows.Markup.IAddChild)pc).AddChild(fp);

        var fd = new FixedDocument();
        fd.Pages.Add(pc);
        return fd;
    }

    // ── Header banner ─────────────────────────────────────────────────────

    private static void DrawDocumentHeader(
        DrawingContext dc,
        CompanyHeader   company,
        DateTime        from,
        DateTime        to,
        Typeface        tfNormal,
        Typeface        tfBold,
        ref double      y)
    {
        // Equal to ValueRX, so the banner's right column lines up with the amount column.
        const double panelRight = ML + CW; // right edge of panel
        const double leftW = CW * 0.55; // left column width
        // bannerTop is saved so the right column is placed from the same top, however far the left
        // column moves y.
        double bannerTop = y;

        // Left: company name + address
        DrawText(dc, company.TradingName, tfBold, 14, new SolidColorBrush(Navy),
            ML, y, maxWidth: leftW);
        // The name line uses SubtotH (20 px) as its height. Each address line below adds 13 px.
        y += SubtotH;

        // Blank fields are skipped rather than drawn as empty lines, so the address closes up.
        var addr = new List<string>();
        if (!string.IsNullOrWhiteSpace(company.AddressLine1)) addr.Add(company.AddressLine1);
        if (!string.IsNullOrWhiteSpace(company.AddressLine2)) addr.Add(company.AddressLine2);
        // For example City "Cape Town", Province null and PostalCode " 8001 " give "Cape Town,
        // 8001".
        var cityParts = JoinNonEmpty(", ",
            company.City, company.Province, company.PostalCode);
        if (!string.IsNullOrWhiteSpace(cityParts)) addr.Add(cityParts);
        if (!string.IsNullOrWhiteSpace(company.Telephone)) addr.Add($"Tel: {company.Telephone}");

        foreach (var line in addr)
        {
            DrawText(dc, line, tfNormal, 9, Brushes.DimGray,
                ML, y, maxWidth: leftW);
            y += 13;
        }

        // Right: VAT201 Summary banner (starting from top of column)
        const double rightEdge = panelRight;
        // Right-column lines sit at fixed offsets 0, 20, 33, 46 and 59 from bannerTop. A missing
        // VAT or registration number leaves a gap instead of moving later lines up.
        DrawText(dc, "VAT201 SUMMARY", tfBold, 13, new SolidColorBrush(Navy),
            rightEdge, bannerTop, rightAligned: true);
        DrawText(dc, $"Period: {from:dd MMM yyyy}  –  {to:dd MMM yyyy}",
            tfNormal, 9, Brushes.Black, rightEdge, bannerTop + SubtotH, rightAligned: true);

        if (!string.IsNullOrWhiteSpace(company.VatNumber))
        {
            DrawText(dc, $"VAT Reg No: {company.VatNumber}",
                tfBold, 9, new SolidColorBrush(Navy),
                rightEdge, bannerTop + 33, rightAligned: true);
        }
        if (!string.IsNullOrWhiteSpace(company.CompanyRegistrationNumber))
        {
            DrawText(dc, $"Company Reg: {company.CompanyRegistrationNumber}",
                tfNormal, 9, Brushes.DimGray,
                rightEdge, bannerTop + 46, rightAligned: true);
        }
        DrawText(dc, $"Printed: {DateTime.Now:dd MMM yyyy  HH:mm}",
            tfNormal, 9, Brushes.DimGray,
            rightEdge, bannerTop + 59, rightAligned: true);

        // The lower of the two columns wins. Name plus four address lines end at bannerTop + 20 +
        // 52 = bannerTop + 72, exactly the right column's reserved height.
        y = Math.Max(y, bannerTop + 72);

        // Divider
        y += 8;
        // The divider sits 8 px below the header, and the first item starts 10 px below the
        // divider.
        dc.DrawLine(new Pen(new SolidColorBrush(Navy), 1.5),
            new Point(ML, y), new Point(ML + CW, y));
        y += 10;
    }

    // ── Item drawing ──────────────────────────────────────────────────────

    private static void Draw(
        DrawingContext dc,
        PrintItem       item,
        Typeface        tfNormal,
        Typeface        tfBold,
        ref double      y)
    {
        // Each case paints its background first, then its text on top, then moves y by the row
        // height.
        switch (item.Kind)
        {
            case ItemKind.Spacer:
                y += SpacerH;
                break;

            case ItemKind.SectionHeader:
                dc.DrawRectangle(new SolidColorBrush(Navy), null,
                    new Rect(ML, y, CW, SecHdrH));
                // (SecHdrH - 12) / 2 = 5 px down, which roughly centres a 10-point line in the 22
                // px band.
                DrawText(dc, item.Label, tfBold, 10, Brushes.White,
                    ML + 6, y + (SecHdrH - 12) / 2,
                    maxWidth: CW - 12);
                y += SecHdrH;
                break;

            case ItemKind.LabelRow:
                // Stripes come only from the Striped flag set in the item list; rows are not
                // striped by position.
                if (item.Striped)
                    dc.DrawRectangle(new SolidColorBrush(Stripe), null,
                        new Rect(ML, y, CW, LabelH));

                // The tag background is 36 px wide (BoxCodeW - 2), leaving a 2 px gap before the
                // label area.
                if (!string.IsNullOrEmpty(item.BoxCode))
                {
                    dc.DrawRectangle(new SolidColorBrush(BoxTagBg), null,
                        new Rect(ML, y, BoxCodeW - 2, LabelH));
                    DrawText(dc, item.BoxCode, tfBold, 8, new SolidColorBrush(Navy),
                        ML + BoxCodeW / 2, y + (LabelH - 12) / 2,
                        centered: true);
                }

                // The label is cut to one line of 412 px with an ellipsis. The right-aligned value
                // is never trimmed.
                DrawText(dc, item.Label, tfNormal, 10, Brushes.Black,
                    LabelX + 4, y + (LabelH - 12) / 2,
                    maxWidth: LabelW - 8);
                DrawText(dc, item.Value, tfNormal, 10, Brushes.Black,
                    ValueRX - 4, y + (LabelH - 12) / 2, rightAligned: true);
                y += LabelH;
                break;

            case ItemKind.SubtotalRow:
                dc.DrawRectangle(new SolidColorBrush(LightBlue), null,
                    new Rect(ML, y, CW, SubtotH));
                DrawText(dc, item.Label, tfBold, 10, Brushes.Black,
                    LabelX + 4, y + (SubtotH - 12) / 2, maxWidth: LabelW - 8);
                DrawText(dc, item.Value, tfBold, 10, Brushes.Black,
                    ValueRX - 4, y + (SubtotH - 12) / 2, rightAligned: true);
                y += SubtotH;
                break;

            case ItemKind.NetRow:
                // IsPositive chooses green and false chooses dark red. The builder sets it true
                // for a negative net, meaning a refund.
                var netClr = item.IsPositive
                    ? new SolidColorBrush(Color.FromRgb(0, 120, 0))
                    : Brushes.DarkRed;
                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromRgb(240, 240, 245)), null,
                    new Rect(ML, y, CW, NetH));
                // Thin rules on the top and bottom edges frame the net row. The second is drawn at
                // y + NetH, before y advances.
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.7),
                    new Point(ML, y), new Point(ML + CW, y));
                dc.DrawRectangle(new SolidColorBrush(Navy), null,
                    new Rect(ML, y, BoxCodeW - 2, NetH));
                // "NET" is a fixed string drawn in white on the navy tag; item.BoxCode is not used
                // here.
                DrawText(dc, "NET", tfBold, 7, Brushes.White,
                    ML + BoxCodeW / 2, y + (NetH - 10) / 2, centered: true);
                DrawText(dc, item.Label, tfBold, 12, netClr,
                    LabelX + 4, y + (NetH - 14) / 2, maxWidth: LabelW - 8);
                DrawText(dc, item.Value, tfBold, 12, netClr,
                    ValueRX - 4, y + (NetH - 14) / 2, rightAligned: true);
                dc.DrawLine(new Pen(Brushes.DarkGray, 0.7),
                    new Point(ML, y + NetH), new Point(ML + CW, y + NetH));
                y += NetH;
                break;

            case ItemKind.Footer:
                // Adds 4 px above and 4 px below the rule, then FooterH after the text.
                y += 4;
                dc.DrawLine(new Pen(Brushes.LightGray, 0.5),
                    new Point(ML, y), new Point(ML + CW, y));
                y += 4;
                // PageW / 2 = 396.85, the same as ML + CW / 2, so the footer centres within the
                // content area.
                DrawText(dc, item.Label, tfNormal, 8, Brushes.Gray,
                    PageW / 2, y, centered: true);
                y += FooterH;
                break;
        }
    }

    // ── Company settings ──────────────────────────────────────────────────

    private sealed record CompanyHeader(
        string TradingName,
        string? VatNumber,
        string? CompanyRegistrationNumber,
        string? AddressLine1,
        string? AddressLine2,
        string? City,
        string? Province,
        string? PostalCode,
        string? Telephone);

    /// <summary>
    /// Always returns a header. Both the no-row case and any exception give the same fallback with
    /// only a trading name, and every optional line is then left out of the banner.
    /// </summary>
    private static CompanyHeader LoadCompanySettings()
    {
        try
        {
            // No connection string is passed in, so RetailErpConnectionStringResolver works it out
            // from the application base directory.
            var cs = RetailErpConnectionStringResolver.Resolve(
                configuredConnectionString: null,
                baseDirectory: AppContext.BaseDirectory);

            // A short-lived context is created here and disposed when the method returns, by the
            // using declaration.
            using var db = new RetailERP.Infrastructure.Persistence.RetailErpDbContext(
                new DbContextOptionsBuilder<RetailERP.Infrastructure.Persistence.RetailErpDbContext>()
                    .UseBooks(cs).Options);

            // Takes the oldest settings row by CreatedUtc. AsNoTracking keeps this a read-only
            // query.
            var settings = db.CompanySettings
                .AsNoTracking()
                .OrderBy(x => x.CreatedUtc)
                .FirstOrDefault();

            // An empty settings table gives a name-only header.
            if (settings is null)
                return new CompanyHeader("Silica Accounts Lite",
                    null, null, null, null, null, null, null, null);

            return new CompanyHeader(
                settings.TradingName,
                settings.VatNumber,
                settings.CompanyRegistrationNumber,
                settings.AddressLine1,
                settings.AddressLine2,
                settings.City,
                settings.Province,
                settings.PostalCode,
                settings.Telephone);
        }
        catch
        {
            // Any failure here, such as a connection, configuration or query error, is caught, so
            // printing continues with the fallback header.
            return new CompanyHeader("Silica Accounts Lite",
                null, null, null, null, null, null, null, null);
        }
    }

    // ── Drawing helpers ───────────────────────────────────────────────────

    private static void DrawText(
        DrawingContext dc,
        string text,
        Typeface typeface,
        double emSize,
        Brush brush,
        double x,
        double y,
        bool rightAligned = false,
        bool centered = false,
        double maxWidth = 0)
    {
        // Null or empty text draws nothing, which is how absent optional fields vanish from the
        // page.
        if (string.IsNullOrEmpty(text)) return;
        // Text is shaped with the invariant culture and a fixed 1.0 pixels-per-dip. Amount strings
        // were already formatted with N2 in the current culture.
        var ft = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface, emSize, brush,
            1.0);

        // Trimming applies only to left-anchored text. Right-aligned and centred text ignores
        // maxWidth and can run past its column.
        if (maxWidth > 0 && !rightAligned && !centered)
        {
            ft.MaxTextWidth   = maxWidth;
            ft.MaxLineCount   = 1;
            ft.Trimming       = TextTrimming.CharacterEllipsis;
        }

        // x is the right edge for right-aligned text, the midpoint for centred text, and the left
        // edge otherwise. For example, 80 px of text right-aligned at 741.7 starts at 661.7.
        double px = rightAligned ? x - ft.Width
                  : centered     ? x - ft.Width / 2
                  : x;

        dc.DrawText(ft, new Point(px, y));
    }

    /// <summary>
    /// Parts are trimmed, and null or blank ones are dropped. If every part is blank the result is
    /// "", which the caller then skips.
    /// </summary>
    private static string JoinNonEmpty(string sep, params string?[] parts)
    {
        var nonEmpty = new List<string>();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p))
                nonEmpty.Add(p.Trim());
        return string.Join(sep, nonEmpty);
    }
}
