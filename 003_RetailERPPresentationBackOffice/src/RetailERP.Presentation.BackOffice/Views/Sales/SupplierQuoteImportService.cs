/*
 * Reads a supplier quotation spreadsheet or CSV into raw lines, then matches each line to an
 * active product and works out an inclusive unit sell price for it. ParseFile picks the Excel or
 * CSV reader by file extension. Both readers locate columns through BuildHeaderMap and turn each
 * data row into a RawQuoteLine through BuildRawLine, collecting non-fatal warnings as they go.
 * MapLinesAsync loads the active products once and indexes them by normalized SKU and barcode. It
 * then tries each line's supplier code, then the leading token of its description, and prices the
 * line from an overridden or stored sell price or from a markup on supplier cost.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Pricing;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>
/// Imports supplier quotation exports (xlsx / csv). Maps supplier lines to
/// company products by stock code / barcode and calculates sell prices from
/// supplier cost (not product history). VAT behaviour is inherited from each
/// product's VAT setting and the current company's VAT registration.
/// </summary>
public static class SupplierQuoteImportService
{
    /// <summary>
    /// Outcome of mapping one line; only Skipped lines are also switched to Include = false by
    /// MapLinesAsync.
    /// </summary>
    public enum LineMapStatus
    {
        Matched,
        Unmatched,
        Skipped,
    }

    /// <summary>
    /// One data row as read from the file, before any product lookup; SourceLineNumber counts the
    /// header as 1, so the first data row is 2.
    /// </summary>
    public sealed class RawQuoteLine
    {
        public int SourceLineNumber { get; init; }
        public string SupplierCode { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public decimal Quantity { get; init; }
        public decimal UnitCostExVat { get; init; }
        /// <summary>
        /// Null when the file has no Nett column or the cell is blank; used only to derive a
        /// missing unit price and to raise mismatch warnings.
        /// </summary>
        public decimal? LineNett { get; init; }
    }

    /// <summary>
    /// Per-line result of MapLinesAsync; for Unmatched and Skipped lines ProductId, MatchedSku and
    /// ProductName stay null.
    /// </summary>
    public sealed class MappedQuoteLine
    {
        public int SourceLineNumber { get; init; }
        public string SupplierCode { get; init; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Quantity { get; init; }
        public decimal UnitCostExVat { get; init; }
        /// <summary>Cost base used for markup (includes VAT when it cannot be reclaimed).</summary>
        public decimal CostBaseUsed { get; set; }
        public LineMapStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;
        public Guid? ProductId { get; set; }
        public string? MatchedSku { get; set; }
        public string? ProductName { get; set; }
        /// <summary>
        /// Defaults to true; matched lines overwrite it with the product's own VAT setting, and
        /// unmatched lines keep true.
        /// </summary>
        public bool VatApplicable { get; set; } = true;
        /// <summary>
        /// Null for matched non-stock products and for skipped or negative-cost lines; otherwise
        /// the markup the price was built from.
        /// </summary>
        public decimal? MarkupPercentUsed { get; set; }
        /// <summary>Inclusive unit sell price for the line.</summary>
        public decimal SellPriceIncl { get; set; }
        public bool Include { get; set; } = true;
    }

    /// <summary>
    /// When Error is set, Lines and Warnings are left empty; warnings never stop a parse.
    /// </summary>
    public sealed class ParseResult
    {
        public string? Error { get; init; }
        public IReadOnlyList<RawQuoteLine> Lines { get; init; } = Array.Empty<RawQuoteLine>();
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Zero-based column positions found in the header row, with -1 for a column that is absent;
    /// Id, Qty and UnitPrice are required by both readers.
    /// </summary>
    private sealed record HeaderMap(
        int Line,
        int Id,
        int Description,
        int Qty,
        int BackQty,
        int UnitPrice,
        int Nett);

    public static ParseResult ParseFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return new ParseResult { Error = "File not found." };

        // Lower-cased so ".XLSX" and ".Csv" take the same branches as their lower-case forms.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        try
        {
            return ext switch
            {
                ".xlsx" or ".xlsm" => ParseExcel(filePath),
                ".csv" or ".txt" => ParseCsv(filePath),
                _ => new ParseResult { Error = "Use an Excel (.xlsx) or CSV (.csv) supplier quote export." },
            };
        }
        catch (Exception ex)
        {
            // Any exception from reading the file is returned as an error message instead of being
            // thrown to the caller.
            return new ParseResult { Error = ex.Message };
        }
    }

    public static async Task<IReadOnlyList<MappedQuoteLine>> MapLinesAsync(
        IReadOnlyList<RawQuoteLine> lines,
        decimal defaultMarkupPercent,
        CancellationToken ct = default)
    {
        // An empty input returns before any database context is opened.
        if (lines.Count == 0)
            return Array.Empty<MappedQuoteLine>();

        // When no positive rate is configured, a fixed default rate is used so the VAT arithmetic
        // below always has a rate.
        var (companyVatRegistered, vatRate) = CompanyVatContext.Current;
        if (vatRate <= 0m)
            vatRate = 0.15m;

        // A fresh context is built for each call and disposed when the method ends, so no tracked
        // state survives between imports.
        await using var db = new RetailERP.Infrastructure.Persistence.RetailErpDbContext(
            new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailERP.Infrastructure.Persistence.RetailErpDbContext>()
                .UseBooks(RetailErpConnectionStringResolver.Resolve(baseDirectory: AppContext.BaseDirectory))
                .Options);

        // All active products are loaded into memory without tracking, because the lines are
        // matched in memory and nothing is written back.
        var productRows = await db.Products
            .AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new
            {
                p.Id,
                p.Sku,
                p.Barcode,
                p.Name,
                p.Description,
                p.Class,
                p.VatApplicable,
                p.MarkupPercent,
                p.SellInclVat,
                p.SellExVat,
                p.SellPriceOverridden,
                p.Price,
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Keys use the same NormalizeCode as supplier codes, so "ab-12 3" and "AB123" meet on key
        // "AB123"; when several products share a key, the first one returned wins.
        var bySku = productRows
            .Where(p => !string.IsNullOrWhiteSpace(p.Sku))
            .GroupBy(p => NormalizeCode(p.Sku), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var byBarcode = productRows
            .Where(p => !string.IsNullOrWhiteSpace(p.Barcode))
            .GroupBy(p => NormalizeCode(p.Barcode), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var results = new List<MappedQuoteLine>(lines.Count);

        foreach (var line in lines)
        {
            var mapped = new MappedQuoteLine
            {
                SourceLineNumber = line.SourceLineNumber,
                SupplierCode = line.SupplierCode,
                Description = line.Description,
                Quantity = line.Quantity <= 0 ? 1m : line.Quantity,
                UnitCostExVat = line.UnitCostExVat,
                Include = true,
            };

            // A line is skipped only when both code and description are blank, even if it carries
            // a cost.
            if (string.IsNullOrWhiteSpace(line.SupplierCode) && string.IsNullOrWhiteSpace(line.Description))
            {
                mapped.Status = LineMapStatus.Skipped;
                mapped.Message = "Empty line";
                mapped.Include = false;
                results.Add(mapped);
                continue;
            }

            // A negative cost is reported as Unmatched without pricing, so SellPriceIncl and
            // CostBaseUsed stay 0.
            if (line.UnitCostExVat < 0)
            {
                mapped.Status = LineMapStatus.Unmatched;
                mapped.Message = "Negative unit cost";
                results.Add(mapped);
                continue;
            }

            // Lookup order is SKU first, then barcode, then the description's leading token, so a
            // code present in both indexes resolves to the SKU owner.
            var code = NormalizeCode(line.SupplierCode);
            var product = !string.IsNullOrWhiteSpace(code) && bySku.TryGetValue(code, out var bySkuMatch)
                ? bySkuMatch
                : null;

            if (product is null && !string.IsNullOrWhiteSpace(code) && byBarcode.TryGetValue(code, out var byBarMatch))
                product = byBarMatch;

            // Fall back to a leading code in the supplier description
            if (product is null)
            {
                var desc = ExtractLeadingCode(line.Description);
                if (!string.IsNullOrWhiteSpace(desc))
                {
                    var descNorm = NormalizeCode(desc);
                    // The description token tries the SKU index first and falls back to the
                    // barcode index through the same out variable.
                    if (bySku.TryGetValue(descNorm, out var bySkuDesc)
                        || byBarcode.TryGetValue(descNorm, out bySkuDesc))
                    {
                        product = bySkuDesc;
                    }
                }
            }

            // Unmatched lines are priced as stock items with the default markup and VAT assumed to
            // apply, giving the user a price to keep or edit.
            if (product is null)
            {
                mapped.Status = LineMapStatus.Unmatched;
                mapped.Message = "No stock match — include as free text, or create/link SKU later";
                var calc = CalculateSellFromSupplierUnitPr(
                    line.UnitCostExVat,
                    defaultMarkupPercent,
                    companyVatRegistered,
                    vatRate,
                    lineVatApplicable: true,
                    isStockItem: true);
                mapped.CostBaseUsed = calc.CostBase;
                mapped.SellPriceIncl = calc.SellIncl;
                mapped.MarkupPercentUsed = defaultMarkupPercent;
                results.Add(mapped);
                continue;
            }

            // Only Class equal to 1 counts as a stock item; a product markup is used only when
            // positive, otherwise the caller's default applies.
            var isStockItem = product.Class == 1;
            var markupUsed = isStockItem
                ? (product.MarkupPercent is > 0m ? product.MarkupPercent.Value : defaultMarkupPercent)
                : defaultMarkupPercent;
            var lineVatApplicable = product.VatApplicable;

            decimal sellIncl;
            decimal costBase;

            // An overridden price wins when any of the three stored prices is positive;
            // SellInclVat is taken if not null, then SellExVat converted to inclusive, then Price,
            // while the cost base still comes from the supplier cost.
            if (product.SellPriceOverridden
                && ((product.SellInclVat is > 0m)
                    || (product.SellExVat is > 0m)
                    || product.Price > 0m))
            {
                sellIncl = product.SellInclVat
                    ?? (product.SellExVat is { } sellExVat
                        ? VatMath.InclFromExcl(sellExVat, companyVatRegistered, vatRate, product.VatApplicable)
                        : product.Price);
                costBase = ResolveCostBase(line.UnitCostExVat, companyVatRegistered, vatRate, lineVatApplicable);
                mapped.Message = "Matched — using overridden sell price";
            }
            else if (!isStockItem)
            {
                // Non-stock products keep their stored sell price with the same precedence; only
                // when that resolves to zero or less is the price rebuilt from supplier cost.
                sellIncl = product.SellInclVat
                    ?? (product.SellExVat is { } nonStockSellExVat
                        ? VatMath.InclFromExcl(nonStockSellExVat, companyVatRegistered, vatRate, product.VatApplicable)
                        : product.Price);
                costBase = ResolveCostBase(line.UnitCostExVat, companyVatRegistered, vatRate, lineVatApplicable);
                if (sellIncl <= 0m)
                {
                    // With isStockItem false the calculation returns the cost base itself as the
                    // sell price, so the markup argument of 0 is never applied.
                    var calc = CalculateSellFromSupplierUnitPr(
                        line.UnitCostExVat,
                        0m,
                        companyVatRegistered,
                        vatRate,
                        lineVatApplicable,
                        isStockItem: false);
                    sellIncl = calc.SellIncl;
                    costBase = calc.CostBase;
                }
                mapped.Message = "Matched non-stock — sell from product";
            }
            else
            {
                // Stock items without an override get markup pricing on the supplier cost, and the
                // message records whether VAT was treated as reclaimable.
                var calc = CalculateSellFromSupplierUnitPr(
                    line.UnitCostExVat,
                    markupUsed,
                    companyVatRegistered,
                    vatRate,
                    lineVatApplicable,
                    isStockItem: true);
                sellIncl = calc.SellIncl;
                costBase = calc.CostBase;
                mapped.Message = companyVatRegistered
                    ? "Matched — markup on supplier ex-VAT cost (VAT reclaimable)"
                    : "Matched — markup on supplier cost + VAT (not reclaimable)";
            }

            mapped.Status = LineMapStatus.Matched;
            mapped.ProductId = product.Id;
            mapped.MatchedSku = product.Sku;
            mapped.ProductName = product.Name;
            mapped.VatApplicable = lineVatApplicable;
            mapped.MarkupPercentUsed = isStockItem ? markupUsed : null;
            mapped.CostBaseUsed = costBase;
            mapped.SellPriceIncl = sellIncl;
            // A blank supplier description is replaced with the product description, or the
            // product name when that is null.
            if (string.IsNullOrWhiteSpace(mapped.Description))
                mapped.Description = product.Description ?? product.Name;
            results.Add(mapped);
        }

        return results;
    }

    /// <summary>
    /// Returns the inclusive sell price and the cost base it was built on. For non-stock lines or a
    /// negative cost base it returns the cost base rounded and floored at zero. Otherwise it asks
    /// ProductPricingCalculator for a markup price. If that call fails, the fallback is the cost
    /// base times one plus the markup, so a cost base of 100 with 30 percent markup gives 130.00.
    /// </summary>
    private static (decimal SellIncl, decimal CostBase) CalculateSellFromSupplierUnitPr(
        decimal supplierUnitPrExVat,
        decimal markupPercent,
        bool companyVatRegistered,
        decimal vatRate,
        bool lineVatApplicable,
        bool isStockItem)
    {
        var costBase = ResolveCostBase(supplierUnitPrExVat, companyVatRegistered, vatRate, lineVatApplicable);
        if (!isStockItem || costBase < 0)
        {
            return (Math.Max(0m, VatMath.Round2(costBase)), costBase);
        }

        // Markup on supplier ex-VAT cost. VAT added only when applicable on the line.
        var vatApplies = companyVatRegistered && lineVatApplicable && vatRate > 0m;
        var pricing = ProductPricingCalculator.Calculate(new ProductPricingRequest(
            IsStockItem: true,
            VatApplicable: vatApplies,
            VatRate: vatApplies ? vatRate : 0m,
            CostExVat: vatApplies ? supplierUnitPrExVat : costBase,
            CostInclVat: vatApplies ? null : costBase,
            Driver: ProductPricingDriver.Markup,
            PercentValue: markupPercent,
            SellExVat: null,
            SellInclVat: null));

        if (!pricing.Success)
            return (VatMath.Round2(costBase * (1m + markupPercent / 100m)), costBase);

        // Prefers the calculator's inclusive price, then its ex-VAT price, and returns 0 only when
        // both are null.
        var incl = pricing.SellInclVat ?? pricing.SellExVat ?? 0m;
        return (incl, costBase);
    }

    /// <summary>
    /// Markup basis: supplier cost including VAT when the company cannot reclaim VAT and the line charges VAT.
    /// Otherwise the supplier ex-VAT cost.
    /// </summary>
    private static decimal ResolveCostBase(
        decimal supplierUnitPrExVat,
        bool companyVatRegistered,
        decimal vatRate,
        bool lineVatApplicable)
    {
        // The vatRate guard means a zero rate never alters the cost; every other case uses the
        // ex-VAT cost rounded to two places.
        if (!companyVatRegistered && lineVatApplicable && vatRate > 0m)
            return VatMath.InclFromExcl(supplierUnitPrExVat, vatRate);
        return VatMath.Round2(supplierUnitPrExVat);
    }

    // -------- parsing --------

    private static ParseResult ParseExcel(string filePath)
    {
        // Only the first worksheet is read; any other sheets in the workbook are ignored.
        using var wb = new XLWorkbook(filePath);
        var ws = wb.Worksheets.First();
        var used = ws.RangeUsed();
        if (used is null)
            return new ParseResult { Error = "The spreadsheet has no data." };

        // RowsUsed leaves out empty rows, so source line numbers count used rows rather than sheet
        // row numbers.
        var rows = used.RowsUsed().ToList();
        if (rows.Count < 2)
            return new ParseResult { Error = "The spreadsheet needs a header row and at least one data row." };

        // The first used row is taken as the header, whatever its position on the sheet.
        var headerValues = rows[0].Cells().Select(c => CellText(c)).ToList();
        var map = BuildHeaderMap(headerValues);
        if (map.Id < 0 || map.Qty < 0 || map.UnitPrice < 0)
        {
            return new ParseResult
            {
                Error = "Missing required columns. Need Id (or Code/SKU), QReq (or Qty), and UnitPr (or UnitPrice/Cost).",
            };
        }

        var warnings = new List<string>();
        var lines = new List<RawQuoteLine>();

        for (var i = 1; i < rows.Count; i++)
        {
            var values = rows[i].Cells().Select(c => CellText(c)).ToList();
            var line = BuildRawLine(i + 1, values, map, warnings);
            if (line is not null)
                lines.Add(line);
        }

        // A file whose data rows are all blank yields an error rather than an empty successful
        // result.
        if (lines.Count == 0)
            return new ParseResult { Error = "No quotation lines were found in the file." };

        return new ParseResult { Lines = lines, Warnings = warnings };
    }

    private static ParseResult ParseCsv(string filePath)
    {
        // The whole file is read into memory at once, and the delimiter is chosen from the header
        // line inside SplitCsvRecords.
        var records = SplitCsvRecords(File.ReadAllText(filePath));
        if (records.Count < 2)
            return new ParseResult { Error = "The CSV needs a header row and at least one data row." };

        var map = BuildHeaderMap(records[0]);
        if (map.Id < 0 || map.Qty < 0 || map.UnitPrice < 0)
        {
            return new ParseResult
            {
                Error = "Missing required columns. Need Id (or Code/SKU), QReq (or Qty), and UnitPr (or UnitPrice/Cost).",
            };
        }

        var warnings = new List<string>();
        var lines = new List<RawQuoteLine>();

        for (var i = 1; i < records.Count; i++)
        {
            var line = BuildRawLine(i + 1, records[i], map, warnings);
            if (line is not null)
                lines.Add(line);
        }

        if (lines.Count == 0)
            return new ParseResult { Error = "No quotation lines were found in the file." };

        return new ParseResult { Lines = lines, Warnings = warnings };
    }

    /// <summary>
    /// Each field is the first column, scanning left to right, whose normalized header equals any
    /// of its aliases, compared case-insensitively. Column order beats alias order: with "Price" in
    /// column 2 and "UnitPr" in column 5, UnitPrice maps to 2. Headers such as "Unit Pr." normalize
    /// to "UnitPr" and so still match.
    /// </summary>
    private static HeaderMap BuildHeaderMap(IReadOnlyList<string> headers)
    {
        int FindHeader(params string[] names)
        {
            for (var idx = 0; idx < headers.Count; idx++)
            {
                var h = NormalizeHeader(headers[idx]);
                foreach (var name in names)
                {
                    if (string.Equals(h, NormalizeHeader(name), StringComparison.OrdinalIgnoreCase))
                        return idx;
                }
            }

            return -1;
        }

        return new HeaderMap(
            FindHeader("Line", "No", "LineNo"),
            FindHeader("Id", "Code", "SKU", "Item", "ItemCode", "Part", "PartNo", "PartNumber"),
            FindHeader("Description", "Desc", "Name", "ItemDescription"),
            FindHeader("QReq", "Qty", "Quantity", "QTY", "Ordered"),
            FindHeader("QBck", "BackOrder", "BackQty"),
            FindHeader("UnitPr", "UnitPrice", "Price", "Cost", "UnitCost", "NettPrice"),
            FindHeader("Nett", "Net", "LineTotal", "Amount"));
    }

    /// <summary>
    /// Keeps only letters and digits, so spaces, dots and symbols in a header are ignored; null
    /// becomes an empty string.
    /// </summary>
    private static string NormalizeHeader(string? value)
        => new((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());

    private static RawQuoteLine? BuildRawLine(
        int sourceLine,
        IReadOnlyList<string> values,
        HeaderMap map,
        List<string> warnings)
    {
        // An index of -1 for a missing column, or one past the end of a short row, yields an empty
        // string instead of throwing.
        string Get(int idx) => idx < 0 || idx >= values.Count ? string.Empty : (values[idx] ?? string.Empty).Trim();

        var code = CleanSupplierCode(Get(map.Id));
        var desc = Get(map.Description);
        // When the requested quantity is zero or blank, the back-order quantity is tried instead.
        var qty = ParseDecimal(Get(map.Qty));
        if (qty <= 0)
            qty = ParseDecimal(Get(map.BackQty));

        var unitPr = ParseDecimal(Get(map.UnitPrice));
        decimal? nett = null;
        var nettText = Get(map.Nett);
        if (!string.IsNullOrWhiteSpace(nettText))
            nett = ParseDecimal(nettText);

        // Rows with no code, no description, zero price and zero quantity are dropped; the Nett
        // value is not consulted here.
        if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(desc) && unitPr == 0 && qty == 0)
            return null;

        if (qty <= 0)
            qty = 1m;

        // A missing unit price is derived from Nett, rounded to 4 places: Nett 250 with quantity 4
        // gives 62.5.
        if (unitPr <= 0 && nett is > 0 && qty > 0)
            unitPr = Math.Round(nett.Value / qty, 4, MidpointRounding.AwayFromZero);

        // Mismatches of up to 0.05 are tolerated: unit price 10.333 times 3 rounds to 31.00
        // against Nett 31.00, so no warning is added.
        if (nett is > 0 && unitPr > 0)
        {
            var calcNett = Math.Round(unitPr * qty, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(calcNett - Math.Round(nett.Value, 2, MidpointRounding.AwayFromZero)) > 0.05m)
                warnings.Add($"Line {sourceLine}: Nett ({nett:N2}) differs from Qty × UnitPr ({calcNett:N2}).");
        }

        return new RawQuoteLine
        {
            SourceLineNumber = sourceLine,
            SupplierCode = code,
            Description = desc,
            Quantity = qty,
            UnitCostExVat = unitPr,
            LineNett = nett,
        };
    }

    /// <summary>
    /// Trims the code and repeats the replacement until no double space is left, so "AB    12"
    /// becomes "AB 12".
    /// </summary>
    private static string CleanSupplierCode(string? code)
    {
        code = (code ?? string.Empty).Trim();
        // Collapse internal runs of spaces.
        while (code.Contains("  ", StringComparison.Ordinal))
            code = code.Replace("  ", " ", StringComparison.Ordinal);
        return code;
    }

    /// <summary>
    /// Upper-cases and removes spaces, hyphens and underscores, so " ab-12_x " becomes "AB12X";
    /// both index keys and lookups pass through this.
    /// </summary>
    private static string NormalizeCode(string? code)
        => new(CleanSupplierCode(code).ToUpperInvariant().Where(c => c is not (' ' or '-' or '_')).ToArray());

    /// <summary>
    /// Picks the leading token from a supplier description as a candidate
    /// product code.
    /// </summary>
    private static string? ExtractLeadingCode(string? description)
    {
        var text = (description ?? string.Empty).Trim();
        if (text.Length == 0)
            return null;

        // Splits at the first space, tab or hyphen into at most two parts. "XY123 Widget" gives
        // "XY123", but "AB-1234 Widget" gives "AB", which the length check then rejects.
        var tokens = text.Split(new[] { ' ', '\t', '-' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return null;

        var first = tokens[0].Trim();
        // Tokens under four characters are rejected so short words such as "Kit" are not tried as
        // codes.
        if (first.Length < 4)
            return null;

        return first;
    }

    /// <summary>
    /// Tries in turn the numeric value, the rich text, the formatted string and finally the plain
    /// string. A failure at any step falls through to the next, and empty rich text also falls
    /// through.
    /// </summary>
    private static string CellText(IXLCell cell)
    {
        // Numeric cells are stored as doubles — avoid scientific notation for long codes.
        try
        {
            if (cell.DataType == XLDataType.Number)
            {
                var num = cell.GetDouble();
                // G29 keeps long numeric codes in plain digits, because with a 29-digit precision
                // specifier scientific notation only appears for exponents of 29 or more.
                return num.ToString("G29", CultureInfo.InvariantCulture);
            }
        }
        catch
        {
            // fall through to string readers
        }

        try
        {
            var rich = cell.GetRichText();
            if (rich is not null && rich.Count > 0)
            {
                var fromRich = string.Concat(rich.Select(r => r.Text)).Trim();
                if (!string.IsNullOrWhiteSpace(fromRich))
                    return fromRich;
            }
        }
        catch
        {
            // fall through
        }

        try
        {
            return (cell.GetFormattedString() ?? string.Empty).Trim();
        }
        catch
        {
            return (cell.GetString() ?? string.Empty).Trim();
        }
    }

    /// <summary>
    /// Splits CSV text into records of trimmed fields. Quotes toggle a quoted state in which
    /// delimiters and line breaks are kept as text, and a doubled quote inside quotes becomes one
    /// literal quote. CRLF counts as one break. Records whose fields are all blank are dropped.
    /// </summary>
    private static List<List<string>> SplitCsvRecords(string text)
    {
        var records = new List<List<string>>();
        if (string.IsNullOrEmpty(text))
            return records;

        var fields = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        var headerLine = text.Split('\n', 2)[0];
        // Semicolon is chosen only when the first line has strictly more semicolons than commas; a
        // tie or no delimiter at all gives a comma.
        var delimiter = headerLine.Count(c => c == ';') > headerLine.Count(c => c == ',') ? ';' : ',';

        void CommitField()
        {
            // Line breaks kept inside a quoted field are turned into spaces, so every field is a
            // single line.
            fields.Add(current.ToString().Trim().Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim());
            current.Clear();
        }

        void CommitRecord()
        {
            CommitField();
            if (fields.Any(f => !string.IsNullOrWhiteSpace(f)))
                records.Add(fields);
            // A new list is made for the next record rather than clearing this one, because the
            // committed list is stored in records.
            fields = new List<string>();
        }

        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < text.Length && text[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
                continue;
            }

            if (!inQuotes && ch == delimiter)
            {
                CommitField();
                continue;
            }

            if (!inQuotes && (ch == '\n' || ch == '\r'))
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                CommitRecord();
                continue;
            }

            current.Append(ch);
        }

        // Commits a last record that has no trailing line break; text ending in a line break
        // leaves nothing pending, so no extra record is added.
        if (current.Length > 0 || fields.Count > 0)
            CommitRecord();

        return records;
    }

    /// <summary>
    /// Turns loose money text into a decimal, returning 0 when nothing parses. With only commas,
    /// the comma is the decimal point: "1234,56" gives 1234.56. With both separators, whichever
    /// comes last is the decimal point: "1,234.50" and "1.234,50" both give 1234.50. Otherwise it
    /// tries the invariant culture, then the current culture.
    /// </summary>
    private static decimal ParseDecimal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        // The letter R is removed in either case, along with non-breaking and narrow non-breaking
        // spaces, before the remaining characters are filtered.
        var raw = text.Trim()
            .Replace("R", "", StringComparison.OrdinalIgnoreCase)
            .Replace("\u00A0", "", StringComparison.Ordinal)
            .Replace("\u202F", "", StringComparison.Ordinal)
            .Trim();

        // Only digits, dot, comma and sign characters are kept, so any other symbols or letters
        // are dropped before parsing.
        raw = new string(raw.Where(c => char.IsDigit(c) || c is '.' or ',' or '-' or '+').ToArray());
        if (raw.Length == 0)
            return 0m;

        // Comma as decimal separator: "1234,56"
        if (raw.Contains(',') && !raw.Contains('.'))
        {
            if (decimal.TryParse(raw.Replace(".", "", StringComparison.Ordinal).Replace(',', '.'), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out var sa))
            {
                return sa;
            }
        }

        if (raw.Contains(',') && raw.Contains('.'))
        {
            var lastComma = raw.LastIndexOf(',');
            var lastDot = raw.LastIndexOf('.');
            if (lastDot > lastComma)
            {
                if (decimal.TryParse(raw.Replace(",", "", StringComparison.Ordinal), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out var en))
                {
                    return en;
                }
            }
            else
            {
                if (decimal.TryParse(raw.Replace(".", "", StringComparison.Ordinal).Replace(',', '.'), NumberStyles.Any,
                        CultureInfo.InvariantCulture, out var sa))
                {
                    return sa;
                }
            }
        }

        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var invariant))
            return invariant;

        if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out var current))
            return current;

        return 0m;
    }
}
