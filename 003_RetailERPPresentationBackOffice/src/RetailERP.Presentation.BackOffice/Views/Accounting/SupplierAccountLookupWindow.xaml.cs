/*
 * Loads one supplier's accounts-payable ledger for a supplier code and an optional date range, and
 * shows it grouped by invoice. BtnLoad_Click fetches the ledger and the supplier record,
 * recomputes the running balance into flat RowVM rows, and stores them with the supplier name,
 * email, closing balance and range in fields. BuildGroupedDisplayRows turns those rows into grid
 * rows: each invoice, then the payments that reference it, then an "Invoice Balance" subtotal. The
 * print and email handlers read only those fields, so a load must succeed first; their buttons
 * stay disabled until a load returns rows.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PdfSharpCore.Pdf;
using PdfSharpCore.Drawing;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.Dtos.Suppliers;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class SupplierAccountLookupWindow : Window
{
    /// <summary>
    /// Ledger use case that is run with the supplier code and the optional UTC range; the load
    /// reads Credit, Debit, RunningBalance, JournalNumber, PostedUtc and Reference from each entry
    /// it returns.
    /// </summary>
    private readonly GetSupplierAccountsPayableLedger _ledger;
    private readonly ISupplierRepository _suppliers;
    /// <summary>
    /// Flat rows from the last successful load, in ledger order. Print and email rebuild their
    /// output from this list, and both refuse to run while it is empty.
    /// </summary>
    private List<RowVM> _loadedRows = new();
    /// <summary>
    /// Holds either "CODE - Name" or just the code when no supplier record was found; printing
    /// splits it back apart on the first " - ".
    /// </summary>
    private string _supplierDisplayName = string.Empty;
    private string _supplierCode = string.Empty;
    private string? _supplierEmail;
    /// <summary>
    /// Closing balance of the last load, which is the recomputed running balance after the final
    /// row.
    /// </summary>
    private decimal _currentBalance;
    /// <summary>
    /// The range as sent to the ledger, kept so the PDF heading and the email subtitle can show it;
    /// both show it only when both ends are set.
    /// </summary>
    private DateTime? _fromDate;
    private DateTime? _toDate;

    public SupplierAccountLookupWindow(
        GetSupplierAccountsPayableLedger ledger,
        ISupplierRepository suppliers)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _suppliers = suppliers ?? throw new ArgumentNullException(nameof(suppliers));
        InitializeComponent();
    }

    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // All three buttons are disabled during the load. The finally block re-enables only
            // Load; Print and Email come back only when rows were returned.
            BtnLoad.IsEnabled = false;
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;

            var code = (SupplierCodeTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(this, "Supplier Code is required.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime? fromUtc = null;
            DateTime? toUtc = null;
            // The picker's calendar day is stamped as UTC without conversion. From starts at
            // 00:00:00.000 and To ends at 23:59:59.999, so picking the same day for both gives a
            // one-day range.
            if (FromDatePicker.SelectedDate is { } fd)
                fromUtc = new DateTime(fd.Year, fd.Month, fd.Day, 0, 0, 0, DateTimeKind.Utc);
            if (ToDatePicker.SelectedDate is { } td)
                toUtc = new DateTime(td.Year, td.Month, td.Day, 23, 59, 59, 999, DateTimeKind.Utc);

            // The order is checked only when both ends are set; a single end leaves the other side
            // of the range open.
            if (fromUtc.HasValue && toUtc.HasValue && fromUtc > toUtc)
            {
                MessageBox.Show(this, "From date cannot be later than To date.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _fromDate = fromUtc;
            _toDate = toUtc;

            var rows = await _ledger.ExecuteAsync(code, null, fromUtc, toUtc);
            // Looks up the exact code first and falls back to the first search hit. The supplier
            // is used only for the name and email; the ledger rows have already been fetched by
            // code either way.
            var supplier = await _suppliers.GetByCodeAsync(code);
            if (supplier is null)
                supplier = (await _suppliers.SearchAsync(code)).FirstOrDefault();

            _supplierCode = code;
            _supplierDisplayName = supplier is null ? code : $"{supplier.SupplierCode} - {supplier.DisplayName}";
            _supplierEmail = supplier?.Email;

            var shown = supplier?.DisplayName ?? code;

            // Build flat data rows first to capture raw balance
            var flatRows = new List<RowVM>();
            // Backs the opening balance out of the first row: its RunningBalance minus its own
            // Credit − Debit. For example, a first row with RunningBalance 1500, Credit 500 and
            // Debit 0 gives 1000, and the loop then adds the 500 back to reach 1500. No later
            // row's RunningBalance is read.
            decimal runningBalance = rows.Count > 0 ? rows[0].RunningBalance - (rows[0].Credit - rows[0].Debit) : 0m;
            int flatLineNo = 1;
            foreach (var r in rows)
            {
                // Credits raise the amount owed and debits lower it, so a payment with Debit 400
                // carries Amount -400.
                decimal sign = r.Credit - r.Debit;
                runningBalance += sign;
                // A row counts as an invoice only when its credit is positive; every other row,
                // including one with zero credit, is labelled Payment.
                var isInvRow = r.Credit > 0m;
                flatRows.Add(new RowVM
                {
                    LineNo = flatLineNo++,
                    DocNo = r.JournalNumber,
                    Entry = isInvRow ? "Invoice" : "Payment",
                    Date = r.PostedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                    SupplierInvoiceNumber = ExtractSupplierInvoiceNumber(r.Reference),
                    GrvNumber = ExtractGrvNumber(r.Reference),
                    Description = shown,
                    Reference = r.Reference,
                    Amount = sign,
                    Balance = runningBalance,
                    IsInvoice = isInvRow
                });
            }

            // The flat rows are stored before grouping because print and email read them from
            // here, not from the grid.
            _loadedRows = flatRows;
            _currentBalance = runningBalance;

            // Build grouped display rows: Invoice then its payments then Invoice Balance subtotal
            var displayRows = BuildGroupedDisplayRows(flatRows, shown);

            // The grid shows the grouped rows, while the balance text shows the closing figure of
            // the flat rows.
            Grid.ItemsSource = displayRows;
            SupplierNameText.Text = _supplierDisplayName;
            BalanceText.Text = $"R {runningBalance:N2}";
            BtnPrint.IsEnabled = flatRows.Count > 0;
            BtnEmail.IsEnabled = flatRows.Count > 0;
        }
        catch (Exception ex)
        {
            // On any failure the grid and balance are cleared and Print and Email are disabled,
            // but the fields keep whatever values they had reached.
            Grid.ItemsSource = null;
            BalanceText.Text = "R 0.00";
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            MessageBox.Show(this, ex.Message, "Load failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { BtnLoad.IsEnabled = true; }
    }

    /// <summary>
    /// Walks the invoices in ledger order, and after each one lists the payments whose reference
    /// mentions it, followed by an "Invoice Balance" subtotal. Payments that match no invoice go at
    /// the end, so every payment appears exactly once.
    /// </summary>
    private static List<DisplayRow> BuildGroupedDisplayRows(List<RowVM> rows, string description)
    {
        var display = new List<DisplayRow>();
        var invoices = rows.Where(r => r.IsInvoice).ToList();
        var payments = rows.Where(r => !r.IsInvoice).ToList();
        // Holds the LineNo of payments already placed, so a payment whose reference mentions two
        // invoices is claimed only by the earlier invoice.
        var usedPayments = new HashSet<int>();

        foreach (var inv in invoices)
        {
            display.Add(new DisplayRow
            {
                DocNo = inv.DocNo,
                Entry = "Invoice",
                Date = inv.Date,
                SupplierInv = inv.SupplierInvoiceNumber,
                Description = description,
                Amount = $"R {inv.Amount:N2}",
                Balance = $"R {inv.Balance:N2}",
                IsBold = false,
                IsBalance = false
            });

            // Case-insensitive substring test of the payment's whole reference against the
            // invoice's GRV number or supplier invoice number. An invoice with neither number
            // extracted gets no payments.
            var matchedPayments = payments.Where(p =>
                !usedPayments.Contains(p.LineNo) &&
                ((!string.IsNullOrWhiteSpace(inv.GrvNumber) && p.Reference.Contains(inv.GrvNumber, StringComparison.OrdinalIgnoreCase)) ||
                 (!string.IsNullOrWhiteSpace(inv.SupplierInvoiceNumber) && p.Reference.Contains(inv.SupplierInvoiceNumber, StringComparison.OrdinalIgnoreCase))))
                .ToList();

            // The subtotal is the invoice amount plus its matched payment amounts: an invoice of
            // 1000 with payments of -400 and -100 gives R 500.00. The Balance column on the other
            // rows still shows the ledger-wide running balance.
            decimal invoiceNetBalance = inv.Amount;
            foreach (var payment in matchedPayments)
            {
                usedPayments.Add(payment.LineNo);
                invoiceNetBalance += payment.Amount;
                display.Add(new DisplayRow
                {
                    DocNo = payment.DocNo,
                    Entry = "Payment",
                    Date = payment.Date,
                    SupplierInv = string.Empty,
                    Description = description,
                    Amount = $"R {payment.Amount:N2}",
                    Balance = $"R {payment.Balance:N2}",
                    IsBold = false,
                    IsBalance = false
                });
            }

            display.Add(new DisplayRow
            {
                DocNo = string.Empty, Entry = string.Empty, Date = string.Empty,
                SupplierInv = string.Empty, Description = "Invoice Balance",
                Amount = string.Empty, Balance = $"R {invoiceNetBalance:N2}",
                IsBold = true, IsBalance = true
            });
        }

        // Orphan rows (payments that did not match any invoice)
        foreach (var payment in payments.Where(p => !usedPayments.Contains(p.LineNo)))
        {
            // Unmatched payments are listed after all the groups, in ledger order, with no
            // subtotal.
            display.Add(new DisplayRow
            {
                DocNo = payment.DocNo, Entry = "Payment", Date = payment.Date,
                SupplierInv = string.Empty, Description = description,
                Amount = $"R {payment.Amount:N2}", Balance = $"R {payment.Balance:N2}",
                IsBold = false, IsBalance = false
            });
        }

        return display;
    }

    private async void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_loadedRows.Count == 0)
            {
                MessageBox.Show(this, "Load a supplier account first.", "Print",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The settings repository is resolved from a new scope on App.Services because it is
            // not injected into this window; the scope is disposed when the handler ends.
            using var scope = App.Services.CreateScope();
            var settingsRepo = scope.ServiceProvider.GetRequiredService<ICompanySettingsRepository>();
            var companySettings = await settingsRepo.GetAsync();
            // Falls back to a fixed name when there are no settings or no trading name.
            var companyName = companySettings?.TradingName ?? "Silica Accounts Lite";

            // Split with a count of 2 keeps everything after the first " - ", so a name that
            // contains " - " stays whole. Without the separator, meaning no supplier was found,
            // the whole string (the code) is used.
            var namePart = _supplierDisplayName.Contains(" - ")
                ? _supplierDisplayName.Split(" - ", 2)[1]
                : _supplierDisplayName;

            var pdfBytes = BuildCreditorEnquiryPdf(companyName, namePart);
            // A timestamp down to the second keeps repeated prints from overwriting each other.
            // The file is written to the temp folder and opened with the shell's default handler.
            var fileName = $"CreditorEnquiry_{_supplierCode}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            var tempPath = Path.Combine(Path.GetTempPath(), fileName);
            File.WriteAllBytes(tempPath, pdfBytes);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Shows the full exception text, including the stack trace, rather than just the
            // message.
            MessageBox.Show(this, ex.ToString(), "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_loadedRows.Count == 0)
        {
            MessageBox.Show(this, "Load a supplier account first.", "Email",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Email sends the flat ledger rows, not the grouped view: there are no Invoice Balance
            // subtotals, no Line column, and amounts have no "R" prefix.
            var headerCols = new[] { "Doc No", "Entry", "Date", "Supplier Inv", "Description", "Amount", "Balance" };
            var dataRows = _loadedRows.Select(r => new[]
            {
                r.DocNo, r.Entry, r.Date, r.SupplierInvoiceNumber, r.Description,
                r.Amount.ToString("N2"), r.Balance.ToString("N2")
            }).ToList();
            // The closing balance is appended as a final row, in the Balance column.
            dataRows.Add(new[] { "", "", "", "", "Closing Balance", "", _currentBalance.ToString("N2") });
            var subtitle = _fromDate.HasValue && _toDate.HasValue
                ? $"{_supplierDisplayName} · {_fromDate.Value:yyyy-MM-dd} to {_toDate.Value:yyyy-MM-dd}"
                : _supplierDisplayName;

            // The default recipient is the supplier's email, which is null when the supplier or
            // its email was not found.
            await AccountingReportEmailHelper.SendAsync(
                this, "Supplier Account Lookup", $"SupplierAccount_{_supplierCode}", subtitle, headerCols,
                dataRows, defaultToEmail: _supplierEmail);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Supplier Account",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Draws the same invoice and payment grouping as BuildGroupedDisplayRows onto landscape pages
    /// and returns the file bytes. The local functions share and mutate y, gfx, page and pageNo.
    /// </summary>
    private byte[] BuildCreditorEnquiryPdf(string companyName, string description)
    {
        var fontTitle = new XFont("Arial", 14, XFontStyle.Bold);
        var fontBold  = new XFont("Arial", 8,  XFontStyle.Bold);
        var fontReg   = new XFont("Arial", 8,  XFontStyle.Regular);
        var fontSmall = new XFont("Arial", 7,  XFontStyle.Regular);
        var colBlack    = XColors.Black;
        var colGrey     = XColor.FromArgb(100, 100, 100);
        var colLineGrey = XColor.FromArgb(200, 200, 200);
        var colHeaderBg = XColor.FromArgb(230, 235, 245);
        var colBalBg    = XColor.FromArgb(245, 245, 245);

        // Parallel arrays for eight columns: x start and width in points, plus header text and
        // alignment. The Line column is extra compared with the grid, and the rightmost column
        // ends at 735, inside the 30–812 rules.
        var colX = new double[] { 30, 60, 130, 190, 245, 340, 560, 645 };
        var colW = new double[] { 30, 70,  60,  55,  95, 220,  85,  90 };
        var colH = new[] { "Line", "Doc No", "Entry", "Date", "Supplier Inv", "Description", "Amount", "Balance" };
        var colAlign = new[]
        {
            XStringFormats.CenterLeft, XStringFormats.CenterLeft, XStringFormats.CenterLeft,
            XStringFormats.CenterLeft, XStringFormats.CenterLeft, XStringFormats.CenterLeft,
            XStringFormats.CenterRight, XStringFormats.CenterRight
        };

        using var doc = new PdfDocument();
        PdfPage? page = null;
        XGraphics? gfx = null;
        double y = 0;
        // Number of the page NewPage is about to draw; NewPage increments it only after drawing
        // the header.
        int pageNo = 1;

        void NewPage()
        {
            page = doc.AddPage();
            // 842 by 595 points is A4 landscape; content spans x 30 to 812, leaving 30-point side
            // margins.
            page.Width  = 842;
            page.Height = 595;
            gfx = XGraphics.FromPdfPage(page);
            y = 20;

            gfx.DrawString(companyName.ToUpperInvariant(), fontTitle,
                new XSolidBrush(colBlack),
                new XRect(30, y, 782, 18), XStringFormats.Center);
            y += 20;

            // A missing From or To date gives the "ALL PERIODS" heading.
            var dateRange = _fromDate.HasValue && _toDate.HasValue
                ? $"CREDITOR ACCOUNT ENQUIRY  {_fromDate.Value:dd/MM/yyyy} TO {_toDate.Value:dd/MM/yyyy}"
                : "CREDITOR ACCOUNT ENQUIRY — ALL PERIODS";
            // Three strings share one line: print time on the left, range in the centre, page
            // number on the right.
            gfx.DrawString(DateTime.Now.ToString("dd/MM/yyyy HH:mm"), fontSmall,
                new XSolidBrush(colGrey), new XRect(30, y, 391, 11), XStringFormats.CenterLeft);
            gfx.DrawString(dateRange, fontBold, new XSolidBrush(colBlack),
                new XRect(30, y, 782, 11), XStringFormats.Center);
            gfx.DrawString($"PAGE: {pageNo}", fontSmall,
                new XSolidBrush(colGrey), new XRect(30, y, 782, 11), XStringFormats.CenterRight);
            y += 16;

            // First page: show ACCOUNT header + balance; continuation pages: just the account name
            if (pageNo == 1)
            {
                // Only the first page shows the account label and current balance; later pages
                // show a single "(continued)" line.
                DrawLabelValue("ACCOUNT:", _supplierDisplayName);
                DrawLabelValue("CURRENT BALANCE:", $"R {_currentBalance:N2}");
                y += 6;
            }
            else
            {
                gfx.DrawString($"ACCOUNT: {_supplierDisplayName}  (continued)", fontBold,
                    new XSolidBrush(colBlack), new XRect(30, y, 782, 11), XStringFormats.CenterLeft);
                y += 14;
            }

            gfx.DrawRectangle(new XSolidBrush(colHeaderBg), new XRect(30, y, 782, 14));
            for (int i = 0; i < colH.Length; i++)
                gfx.DrawString(colH[i], fontBold, new XSolidBrush(colBlack),
                    new XRect(colX[i] + 1, y + 1, colW[i] - 2, 12), colAlign[i]);
            y += 15;

            // Rule under the column header; y is left just below it for the first data row.
            gfx.DrawLine(new XPen(colLineGrey, 0.5), 30, y, 812, y);
            y += 1;
            pageNo++;
        }

        void DrawLabelValue(string label, string value)
        {
            gfx!.DrawString(label, fontBold, new XSolidBrush(colBlack),
                new XRect(30, y, 160, 11), XStringFormats.CenterLeft);
            gfx!.DrawString(value, fontReg, new XSolidBrush(colBlack),
                new XRect(190, y, 300, 11), XStringFormats.CenterLeft);
            y += 11;
        }

        void DrawRow(string line, string docNo, string entry, string date, string supplierInv,
            string desc, string amount, string balance, bool bold, bool isBalRow = false)
        {
            // The page break is tested before drawing: once y passes 555 a new page starts, so a
            // row begins no lower than 555 and ends by 567 on the 595-point page.
            if (y > 555) NewPage();

            // Draw background for balance/subtotal rows
            if (isBalRow && gfx is not null)
                gfx.DrawRectangle(new XSolidBrush(colBalBg), new XRect(30, y, 782, 12));

            // Only Invoice Balance rows are drawn bold.
            var font = bold ? fontBold : fontReg;
            var vals = new[] { line, docNo, entry, date, supplierInv, desc, amount, balance };
            for (int i = 0; i < vals.Length; i++)
                gfx!.DrawString(vals[i], font, new XSolidBrush(colBlack),
                    new XRect(colX[i] + 1, y + 1, colW[i] - 2, 12), colAlign[i]);
            y += 12;
            // Faint rule under each row; y has already advanced, so the line sits at the row's
            // bottom edge.
            gfx!.DrawLine(new XPen(XColor.FromArgb(235, 235, 235), 0.3), 30, y, 812, y);
        }

        // The first page must exist before any DrawRow call, because gfx stays null until NewPage
        // sets it.
        NewPage();

        // Build PDF using same grouped display logic
        var invoices = _loadedRows.Where(r => r.IsInvoice).ToList();
        var payments = _loadedRows.Where(r => !r.IsInvoice).ToList();
        var usedPayments = new HashSet<int>();
        // PDF line numbers are counted here, separately from RowVM.LineNo, and subtotal rows get
        // none. For example: invoice 1, payment 2, blank subtotal, then the next invoice is 3.
        int lineNo = 1;

        foreach (var inv in invoices)
        {
            DrawRow((lineNo++).ToString(), inv.DocNo, "Invoice", inv.Date,
                inv.SupplierInvoiceNumber, description,
                $"R {inv.Amount:N2}", $"R {inv.Balance:N2}",
                bold: false, isBalRow: false);

            // Same matching and claiming rule as the grid, so the PDF groups rows identically.
            var matchedPayments = payments.Where(p =>
                !usedPayments.Contains(p.LineNo) &&
                ((!string.IsNullOrWhiteSpace(inv.GrvNumber) && p.Reference.Contains(inv.GrvNumber, StringComparison.OrdinalIgnoreCase)) ||
                 (!string.IsNullOrWhiteSpace(inv.SupplierInvoiceNumber) && p.Reference.Contains(inv.SupplierInvoiceNumber, StringComparison.OrdinalIgnoreCase))))
                .ToList();

            decimal invoiceNetBalance = inv.Amount;
            foreach (var payment in matchedPayments)
            {
                usedPayments.Add(payment.LineNo);
                invoiceNetBalance += payment.Amount;
                DrawRow((lineNo++).ToString(), payment.DocNo, "Payment", payment.Date,
                    string.Empty, description,
                    $"R {payment.Amount:N2}", $"R {payment.Balance:N2}",
                    bold: false, isBalRow: false);
            }

            DrawRow(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                "Invoice Balance", string.Empty, $"R {invoiceNetBalance:N2}",
                bold: true, isBalRow: true);
        }

        // Orphan rows
        foreach (var payment in payments.Where(p => !usedPayments.Contains(p.LineNo)))
        {
            DrawRow((lineNo++).ToString(), payment.DocNo, "Payment", payment.Date,
                string.Empty, description,
                $"R {payment.Amount:N2}", $"R {payment.Balance:N2}",
                bold: false, isBalRow: false);
        }

        // Closing balance row
        y += 4;
        // The closing balance is drawn under the last row with no page-break check.
        gfx!.DrawLine(new XPen(colLineGrey, 0.5), 30, y, 812, y);
        y += 4;
        // The label is right-aligned in a 100-point box ending where the Amount column starts; the
        // value is drawn in the Balance column.
        gfx!.DrawString("CLOSING BALANCE:", fontBold, new XSolidBrush(colBlack),
            new XRect(colX[6] - 100, y, 100, 12), XStringFormats.CenterRight);
        gfx!.DrawString($"R {_currentBalance:N2}", fontBold, new XSolidBrush(colBlack),
            new XRect(colX[7] + 1, y, colW[7] - 2, 12), XStringFormats.CenterRight);

        using var ms = new MemoryStream();
        // Passing false leaves the MemoryStream open so ToArray can still read it.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// Splits the reference on '|' into trimmed, non-empty segments; the first segment starting
    /// with a known prefix (case-insensitive) wins and its prefix is cut off. For example, "GRV: 77
    /// | SupInv: A-12" gives "A-12". Each slice length equals its prefix length. Returns empty when
    /// no segment matches.
    /// </summary>
    private static string ExtractSupplierInvoiceNumber(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
        foreach (var raw in reference.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.StartsWith("REF:", StringComparison.OrdinalIgnoreCase))
                return raw[4..].Trim();
            if (raw.StartsWith("SUPINV:", StringComparison.OrdinalIgnoreCase))
                return raw[7..].Trim();
            if (raw.StartsWith("SUPPLIERINV:", StringComparison.OrdinalIgnoreCase))
                return raw[12..].Trim();
            if (raw.StartsWith("INV:", StringComparison.OrdinalIgnoreCase))
                return raw[4..].Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// Same segment scan for the GRV: or SRV: prefix; "GRV: 77 | SupInv: A-12" gives "77".
    /// </summary>
    private static string ExtractGrvNumber(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return string.Empty;
        foreach (var raw in reference.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw.StartsWith("GRV:", StringComparison.OrdinalIgnoreCase))
                return raw[4..].Trim();
            if (raw.StartsWith("SRV:", StringComparison.OrdinalIgnoreCase))
                return raw[4..].Trim();
        }
        return string.Empty;
    }

    /// <summary>
    /// One ledger entry. LineNo is 1-based in ledger order and unique within a load, and grouping
    /// uses it as the key for payments already claimed.
    /// </summary>
    private sealed class RowVM
    {
        public int    LineNo                 { get; set; }
        public string DocNo                  { get; set; } = string.Empty;
        public string Entry                  { get; set; } = string.Empty;
        public string Date                   { get; set; } = string.Empty;
        public string SupplierInvoiceNumber  { get; set; } = string.Empty;
        public string GrvNumber              { get; set; } = string.Empty;
        public string Description            { get; set; } = string.Empty;
        public string Reference              { get; set; } = string.Empty;
        /// <summary>
        /// Amount is Credit − Debit; Balance is the recomputed running balance after this row.
        /// </summary>
        public decimal Amount                { get; set; }
        public decimal Balance               { get; set; }
        public bool    IsInvoice             { get; set; }
    }

    /// <summary>
    /// Grid row with values pre-formatted as strings. IsBold and IsBalance are set only on Invoice
    /// Balance subtotal rows.
    /// </summary>
    private sealed class DisplayRow
    {
        public string DocNo        { get; set; } = string.Empty;
        public string Entry        { get; set; } = string.Empty;
        public string Date         { get; set; } = string.Empty;
        public string SupplierInv  { get; set; } = string.Empty;
        public string Description  { get; set; } = string.Empty;
        public string Amount       { get; set; } = string.Empty;
        public string Balance      { get; set; } = string.Empty;
        public bool   IsBold       { get; set; }
        public bool   IsBalance    { get; set; }
    }
}
