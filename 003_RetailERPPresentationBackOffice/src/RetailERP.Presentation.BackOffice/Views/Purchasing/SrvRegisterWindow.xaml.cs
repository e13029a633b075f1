/*
 * Builds a register of SRV postings by loading journal entries whose number starts with "SRV-",
 * optionally narrowed by date range and by supplier-code and supplier-invoice tokens inside the
 * journal reference. Journals are grouped by the SRV number parsed from the reference. Each group
 * becomes one row whose totals are summed from its lines posted to the AP and VAT input accounts.
 * The shared _rows list is rebuilt by LoadAsync and read by print and CSV export, whose buttons
 * are enabled only after a load that produced rows. Loading runs when the window opens and again
 * from the Load button.
 */
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.Reporting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public partial class SrvRegisterWindow : Window
    {
        /// <summary>
        /// Current result set, bound to the grid. LoadAsync assigns a fresh list at its start and
        /// again on failure, so rows from an earlier load are not mixed into a new one.
        /// </summary>
        private List<SrvRow> _rows = [];

        public SrvRegisterWindow()
        {
            InitializeComponent();
            // Loads as soon as the window is shown, using whatever values the pickers and text
            // boxes start with; LoadAsync catches its own exceptions.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
            => await LoadAsync();

        // ── Load data ─────────────────────────────────────────────────────────

        private async Task LoadAsync()
        {
            // Print and export stay disabled while the list is rebuilt and are re-enabled only
            // after a successful load that has rows; finally re-enables just Load.
            BtnLoad.IsEnabled  = false;
            BtnPrint.IsEnabled = false;
            BtnExportCsv.IsEnabled = false;
            StatusText.Text    = "Loading…";
            Grid.ItemsSource   = null;
            _rows              = [];

            var fromDate    = FromDatePicker.SelectedDate;
            var toDate      = ToDatePicker.SelectedDate;
            // Trimmed and upper-cased before being embedded in the SUP: and REF: search tokens
            // below; an empty value skips that filter.
            var supplierLike = (SupplierCodeTextBox.Text ?? string.Empty).Trim().ToUpperInvariant();
            var supplierInv  = (SupplierInvTextBox.Text  ?? string.Empty).Trim().ToUpperInvariant();

            // The codes come from the configured GL service, and the given codes are used if
            // reading that service throws.
            var apCode  = ResolveGlCode(s => s.AccountsPayable, "2100");
            var vatCode = ResolveGlCode(s => s.VatInput,        "2210");

            try
            {
                // A new context is built for each load and disposed by await using when the try
                // block ends.
                var connString = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
                var options    = new DbContextOptionsBuilder<RetailErpDbContext>()
                                     .UseBooks(connString).Options;

                await using var db = new RetailErpDbContext(options);

                // Resolve AP and VAT accounts
                var apAccount  = await db.Accounts.AsNoTracking()
                                     .FirstOrDefaultAsync(a => a.IsActive && a.Code == apCode);
                // A missing or inactive account leaves its variable null, and the matching total
                // then stays zero for every row instead of failing the load.
                var vatAccount = await db.Accounts.AsNoTracking()
                                     .FirstOrDefaultAsync(a => a.IsActive && a.Code == vatCode);

                // Pull SRV journals — stored with JournalNumber "SRV-<id>"
                var query = db.JournalEntries.AsNoTracking()
                    .Include(j => j.Lines)
                    .Where(j => j.JournalNumber != null && j.JournalNumber.StartsWith("SRV-"));

                // The from date is inclusive from midnight of the picked day. The to date becomes
                // exclusive at the next midnight so the whole end day is kept: picking 5 Mar keeps
                // entries before 6 Mar 00:00.
                if (fromDate.HasValue)
                    query = query.Where(j => j.EntryDateUtc >= fromDate.Value.Date);
                if (toDate.HasValue)
                    query = query.Where(j => j.EntryDateUtc < toDate.Value.Date.AddDays(1));

                if (!string.IsNullOrWhiteSpace(supplierLike))
                {
                    // The trailing "|" makes this an exact code match: "SUP:AB|" does not match a
                    // reference containing "SUP:ABC|".
                    var supToken = $"SUP:{supplierLike}|";
                    query = query.Where(j => j.Reference != null && j.Reference.Contains(supToken));
                }

                if (!string.IsNullOrWhiteSpace(supplierInv))
                {
                    // With no trailing delimiter this behaves as a prefix match on the invoice
                    // number: "REF:INV1" also matches "REF:INV123".
                    var refToken = $"REF:{supplierInv}";
                    query = query.Where(j => j.Reference != null && j.Reference.Contains(refToken));
                }

                // Newest first; LINQ GroupBy keeps the order in which keys first appear, so rows
                // come out newest SRV first.
                var journals = await query.OrderByDescending(j => j.EntryDateUtc).ToListAsync();

                // Resolve supplier names via one query instead of one roundtrip per row.
                var supplierCodes = await db.Suppliers.AsNoTracking()
                                        .Where(s => s.IsActive)
                                        .Select(s => new { s.SupplierCode, s.DisplayName })
                                        .ToListAsync();
                // Grouping before ToDictionary avoids a duplicate-key exception if two active
                // suppliers share a code, keeping the first name. Inactive suppliers are left out,
                // so they show an empty name.
                var supplierLookup = supplierCodes
                                        .GroupBy(s => s.SupplierCode)
                                        .ToDictionary(g => g.Key, g => g.First().DisplayName);

                // One print row per SRV number (parsed from the journal reference "SRV:<id>|")
                foreach (var grp in journals.GroupBy(j => ParseSrvNumber(j.Reference)).Where(g => !string.IsNullOrWhiteSpace(g.Key)))
                {
                    // Journals with no "SRV:" segment have an empty key and were dropped by the
                    // Where. The earliest journal in a group supplies the date, supplier and
                    // invoice ref, and every journal in the group adds to the amounts.
                    var j          = grp.OrderBy(j => j.EntryDateUtc).First();
                    var supCode    = ParseSupplierCode(j.Reference);
                    var invRef     = ParseSupplierInvNo(j.Reference);
                    var postDate   = j.EntryDateUtc.ToLocalTime().ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

                    decimal total    = 0m;
                    decimal vatTotal = 0m;

                    foreach (var jrn in grp)
                    {
                        if (jrn.Lines is null) continue;
                        foreach (var line in jrn.Lines)
                        {
                            // Incl total is the sum of credits to AP and VAT is the sum of debits
                            // to VAT input. With an AP credit of 1150 and a VAT debit of 150, excl
                            // is 1150 - 150 = 1000.
                            if (apAccount  != null && line.AccountId == apAccount.Id)
                                total    += line.Credit;
                            if (vatAccount != null && line.AccountId == vatAccount.Id)
                                vatTotal += line.Debit;
                        }
                    }

                    var excl = total - vatTotal;

                    // An empty or unknown supplier code leaves supName null, which becomes an
                    // empty name.
                    supplierLookup.TryGetValue(supCode, out var supName);

                    _rows.Add(new SrvRow
                    {
                        PostedDate   = postDate,
                        SrvNumber    = grp.Key,
                        SupplierCode = supCode,
                        SupplierName = supName ?? string.Empty,
                        SupplierInvNo= invRef,
                        TotalExcl    = excl,
                        TotalVat     = vatTotal,
                        TotalIncl    = total
                    });
                }

                Grid.ItemsSource   = _rows;
                BtnPrint.IsEnabled = _rows.Count > 0;
                BtnExportCsv.IsEnabled = _rows.Count > 0;
                // Grand total across all rows
                decimal grandTotal = _rows.Sum(r => r.TotalIncl);
                // The grand total shown here is the sum of each row's incl total.
                StatusText.Text = _rows.Count == 0
                    ? "No SRV entries found for the selected filters."
                    : $"{_rows.Count} SRV(s) loaded.  Grand total (incl VAT): R {grandTotal:N2}";
            }
            catch (Exception ex)
            {
                // The grid source was already cleared and print/export disabled at the start, so a
                // failed load leaves nothing to print or export.
                _rows = [];
                StatusText.Text = ex.Message;
                MessageBox.Show(this, ex.Message, "SRV Register", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnLoad.IsEnabled = true;
            }
        }

        // ── Print ─────────────────────────────────────────────────────────────

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Guards against an empty result.
            if (_rows.Count == 0) return;

            var period = BuildPeriodText();
            var doc    = ReportPrintHelper.CreateDocument("SRV REGISTER", period);

            // Eight widths, one per header cell and per value in each data row; all three must
            // stay in the same order.
            var table = ReportPrintHelper.CreateTable([90, 100, 80, 160, 120, 80, 70, 80]);
            ReportPrintHelper.AddTableHeaderRow(table, [
                "Posted", "SRV No", "Supplier", "Name", "Supplier Inv", "Excl", "VAT", "Incl"]);

            foreach (var r in _rows)
                ReportPrintHelper.AddDataRow(table, [
                    r.PostedDate, r.SrvNumber,
                    r.SupplierCode, r.SupplierName, r.SupplierInvNo,
                    Fmt(r.TotalExcl), Fmt(r.TotalVat), Fmt(r.TotalIncl)]);
            doc.Blocks.Add(table);
            ReportPrintHelper.AddTotalsParagraph(doc, "SRVs:", _rows.Count.ToString(CultureInfo.InvariantCulture));
            // The grand total is recomputed from the rows rather than read from the status text.
            ReportPrintHelper.AddTotalsParagraph(doc, "Grand total incl VAT:", Fmt(_rows.Sum(x => x.TotalIncl)));
            ReportPrintHelper.ShowPreview(this, "SRV Register", doc);
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
                return;

            var csv = new StringBuilder();
            // The header order must match the order in which the fields are appended below.
            csv.AppendLine("PostedDate,SrvNumber,SupplierCode,SupplierName,SupplierInvNo,TotalExcl,TotalVat,TotalIncl");
            foreach (var r in _rows)
            {
                csv.Append(Csv(r.PostedDate)); csv.Append(',');
                csv.Append(Csv(r.SrvNumber)); csv.Append(',');
                csv.Append(Csv(r.SupplierCode)); csv.Append(',');
                csv.Append(Csv(r.SupplierName)); csv.Append(',');
                csv.Append(Csv(r.SupplierInvNo)); csv.Append(',');
                // Amounts use invariant two-decimal formatting with no thousands separator, so
                // they never contain a comma and need no quoting.
                csv.Append(Fmt(r.TotalExcl)); csv.Append(',');
                csv.Append(Fmt(r.TotalVat)); csv.Append(',');
                csv.AppendLine(Fmt(r.TotalIncl));
            }

            // The status changes only when the save succeeds; a cancelled or failed save leaves it
            // as it was.
            if (ReportExportService.TrySaveCsv(this, "SrvRegister.csv", csv.ToString(), out var filePath))
                StatusText.Text = $"Exported to {filePath}";
        }

        /// <summary>
        /// Values containing a quote, comma or newline are wrapped in quotes with inner quotes
        /// doubled, so a"b becomes "a""b"; null is written as an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            var v = value ?? string.Empty;
            if (v.Contains('"') || v.Contains(',') || v.Contains('\n'))
                return $"\"{v.Replace("\"", "\"\"")}\"";
            return v;
        }

        /// <summary>
        /// Uses the trimmed text as typed, not the upper-cased filter values, and shows a dash for
        /// an unset date.
        /// </summary>
        private string BuildPeriodText()
        {
            var from = FromDatePicker.SelectedDate?.ToString(
                "dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";
            var to   = ToDatePicker.SelectedDate?.ToString(
                "dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";
            var sup  = string.IsNullOrWhiteSpace(SupplierCodeTextBox.Text)
                       ? null : SupplierCodeTextBox.Text.Trim();
            var inv  = string.IsNullOrWhiteSpace(SupplierInvTextBox.Text)
                       ? null : SupplierInvTextBox.Text.Trim();

            return $"Period: {from} to {to}" +
                   (sup != null ? $"  |  Supplier: {sup}" : string.Empty) +
                   (inv != null ? $"  |  Inv: {inv}" : string.Empty) +
                   $"  |  Printed: {DateTime.Now:yyyy-MM-dd HH:mm}";
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string Fmt(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Any exception from the service or the selector returns the fallback code.
        /// </summary>
        private static string ResolveGlCode(Func<GlAccountService, string> selector, string fallback)
        {
            try { return selector(GlAccountService.Current); }
            catch { return fallback; }
        }

        /// <summary>Extract "13" from "… SRV:13|…"</summary>
        private static string ParseSrvNumber(string? reference)
        {
            if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
            return ExtractSegment(reference, "SRV:", '|');
        }

        /// <summary>Extract supplier code from "… SUP:CODE|…"</summary>
        private static string ParseSupplierCode(string? reference)
        {
            if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
            return ExtractSegment(reference, "SUP:", '|');
        }

        /// <summary>Extract supplier invoice/document ref from "… REF:INV123|…"</summary>
        private static string ParseSupplierInvNo(string? reference)
        {
            if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
            return ExtractSegment(reference, "REF:", '|');
        }

        /// <summary>
        /// Finds the first ordinal occurrence of the prefix and returns the text up to the next
        /// delimiter, or to the end if there is none. For "SRV:13|SUP:AB" and "SUP:", the result is
        /// "AB". A missing prefix gives an empty string.
        /// </summary>
        private static string ExtractSegment(string reference, string prefix, char delimiter)
        {
            var idx = reference.IndexOf(prefix, StringComparison.Ordinal);
            if (idx < 0) return string.Empty;
            var start = idx + prefix.Length;
            var end   = reference.IndexOf(delimiter, start);
            return end >= 0
                ? reference[start..end]
                : reference[start..];
        }

        // ── Row model ─────────────────────────────────────────────────────────

        private sealed class SrvRow
        {
            /// <summary>
            /// Init-only properties hold one row as shown in the grid and printout. The string
            /// properties default to empty so blank cells never show null.
            /// </summary>
            public string PostedDate    { get; init; } = string.Empty;
            public string SrvNumber     { get; init; } = string.Empty;
            public string SupplierCode  { get; init; } = string.Empty;
            public string SupplierName  { get; init; } = string.Empty;
            public string SupplierInvNo { get; init; } = string.Empty;
            /// <summary>
            /// Incl is the AP credit total, VAT is the VAT input debit total, and Excl is Incl
            /// minus VAT.
            /// </summary>
            public decimal TotalExcl    { get; init; }
            public decimal TotalVat     { get; init; }
            public decimal TotalIncl    { get; init; }
        }
    }
}
