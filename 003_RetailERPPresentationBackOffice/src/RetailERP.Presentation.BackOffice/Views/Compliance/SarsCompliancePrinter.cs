/*
 * Builds two printable WPF reports, a VAT reconciliation certificate and a set of annual financial
 * statements, and shows each in a modal preview window. Each public method creates a FlowDocument
 * with the same font, padding and single-column layout, then appends paragraphs and tables through
 * the private helpers, then hands the document to ShowPreview. The table helpers come in pairs: a
 * three-column form for a single year and a four-column form used when prior-year figures are
 * supplied. Every table keeps its header and data rows in one row group at index 0, and the Add
 * methods append to that group directly. All amounts are formatted with the "0.00" pattern, so
 * they carry no thousands separators and use the current culture's decimal separator.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RetailERP.Application.Dtos.Compliance;
using RetailERP.Presentation.BackOffice.Views.Accounting;

namespace RetailERP.Presentation.BackOffice.Views.Compliance;

/// <summary>
/// Holds no fields or shared state, so each call builds a fresh document and nothing carries over
/// between previews.
/// </summary>
public static class SarsCompliancePrinter
{
    /// <summary>
    /// Both DTOs are dereferenced without null checks, so callers must pass non-null values. The
    /// owner may be null.
    /// </summary>
    public static void ShowVatCertificatePreview(
        Vat201CompletionDto vat201,
        VatReconciliationCertificateDto certificate,
        Window? owner)
    {
        // Setting ColumnWidth to double.MaxValue makes the viewer lay the content out as one
        // column across the page width instead of splitting it into narrow columns.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            PagePadding = new Thickness(50),
            ColumnWidth = double.MaxValue
        };

        document.Blocks.Add(new Paragraph(new Bold(new Run("VAT Reconciliation Certificate")))
        {
            FontSize = 16
        });
        // The "Company" fallback applies only when the name is null, so an empty or whitespace
        // name prints an empty line. The AFS preview uses a whitespace check instead.
        document.Blocks.Add(new Paragraph(new Run(vat201.CompanyName ?? "Company")));
        document.Blocks.Add(new Paragraph(new Run($"VAT No: {vat201.VatRegistrationNumber ?? "N/A"}")));
        document.Blocks.Add(new Paragraph(new Run($"Period: {vat201.PeriodFrom:dd MMM yyyy} to {vat201.PeriodTo:dd MMM yyyy}")));

        // Box figures are printed exactly as the DTO holds them. Nothing here adds them up or
        // cross-checks them, so Box 14 and Box 15 must arrive already computed.
        AddLine(document, "Box 4 — Output tax", vat201.Box4TotalOutputTax);
        AddLine(document, "Box 8 — Capital goods input", vat201.Box8CapitalGoodsInput);
        AddLine(document, "Box 9 — Other goods/services input", vat201.Box9OtherGoodsInput);
        AddLine(document, "Box 10 — Input adjustments", vat201.Box10AdjustmentsToInputTax);
        AddLine(document, "Box 11 — Imported services", vat201.Box11ImportedServices);
        AddLine(document, "Box 12 — Change in use adjustments", vat201.Box12ChangeInUseAdjustments);
        AddLine(document, "Box 13 — Other input adjustments", vat201.Box13OtherInputAdjustments);
        AddLine(document, "Box 14 — Total input tax for period", vat201.Box14TotalInputTaxForPeriod);
        AddLine(document, "Box 15 — Net VAT payable/(refund)", vat201.Box15NetVatPayableOrRefund);
        // The schedule and trial-balance totals are listed for reading only. The pass or fail
        // verdict below comes solely from certificate.SchedulesMatchJournals, not from comparing
        // these numbers here.
        AddLine(document, "Output schedule total", certificate.OutputScheduleTotal);
        AddLine(document, "Input schedule total", certificate.InputScheduleTotal);
        AddLine(document, "TB VAT Output (2200)", certificate.OutputTaxPerTrialBalance);
        AddLine(document, "TB VAT Input (2210)", certificate.InputTaxPerTrialBalance);

        // The same flag picks both the message and its colour, so a matched certificate always
        // shows in green and a mismatch always shows in red.
        document.Blocks.Add(new Paragraph(new Run(certificate.SchedulesMatchJournals
                ? "Certificate: Schedules reconcile to journals and control accounts."
                : "WARNING: Reconciliation discrepancies detected — review before filing."))
        {
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = certificate.SchedulesMatchJournals ? Brushes.DarkGreen : Brushes.DarkRed
        });

        // Blocks until the user closes the preview, because ShowPreview opens the window modally.
        ShowPreview(document, "VAT Reconciliation Certificate", owner);
    }

    /// <summary>
    /// When priorYearAfs is null, every table uses the three-column layout, and both the
    /// comparative-year line and note 5 are left out. Otherwise the prior year fills a fourth
    /// column.
    /// </summary>
    public static void ShowAfsPreview(
        AnnualFinancialStatementsDto afs,
        AnnualFinancialStatementsDto? priorYearAfs,
        Window? owner)
    {
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            PagePadding = new Thickness(50),
            ColumnWidth = double.MaxValue
        };

        // Here a whitespace-only name also falls back to "Company", unlike the null-only fallback
        // in the VAT certificate.
        var companyName = string.IsNullOrWhiteSpace(afs.CompanyName) ? "Company" : afs.CompanyName;
        document.Blocks.Add(new Paragraph(new Bold(new Run("Annual Financial Statements")))
        {
            FontSize = 18
        });
        document.Blocks.Add(new Paragraph(new Bold(new Run(companyName)))
        {
            FontSize = 14,
            Margin = new Thickness(0, 2, 0, 0)
        });
        document.Blocks.Add(new Paragraph(new Run($"Financial Year: {afs.FinancialYear}")));
        if (priorYearAfs is not null)
        {
            document.Blocks.Add(new Paragraph(new Run($"Comparative Year: {priorYearAfs.FinancialYear}")));
        }
        // Uses the local machine's date at the moment the preview is built, not any date held in
        // the statements.
        document.Blocks.Add(new Paragraph(new Run($"Generated: {DateTime.Today:dd MMM yyyy}")));
        document.Blocks.Add(new Paragraph(new Run("Status: Draft working AFS preview")));

        document.Blocks.Add(Section("Statement of Profit or Loss"));
        // Revenue and expense lines are merged and sorted by account code, so their order follows
        // code order rather than grouping revenue first. The prior-year totals are passed as
        // nullable values, so they are all null when no comparative is given.
        AddFinancialTable(
            document,
            afs.RevenueLines.Concat(afs.ExpenseLines).OrderBy(x => x.AccountCode).ToList(),
            afs.TotalRevenue,
            afs.TotalExpenses,
            afs.NetProfitOrLoss,
            priorYearAfs?.TotalRevenue,
            priorYearAfs?.TotalExpenses,
            priorYearAfs?.NetProfitOrLoss);

        document.Blocks.Add(Section("Statement of Financial Position"));
        AddFinancialPositionTable(document, afs, priorYearAfs);

        document.Blocks.Add(Section("Statement of Changes in Equity"));
        AddEquityMovement(document, afs, priorYearAfs);

        document.Blocks.Add(Section("Notes to the Annual Financial Statements"));
        AddNotes(document, afs, priorYearAfs);

        document.Blocks.Add(Section("Sign-off"));
        document.Blocks.Add(new Paragraph(new Run("Prepared by: ______________________      Date: ______________________")));
        document.Blocks.Add(new Paragraph(new Run("Reviewed/Approved by: ______________________      Date: ______________________")));
        document.Blocks.Add(new Paragraph(new Italic(new Run("For final submission, replace working sign-off with authorised signatures."))));

        ShowPreview(document, "Annual Financial Statements", owner);
    }

    /// <summary>
    /// The 12-unit top margin separates each statement heading from the block above, and the 4-unit
    /// bottom margin keeps it close to its table.
    /// </summary>
    private static Paragraph Section(string title)
        => new(new Bold(new Run(title)))
        {
            Margin = new Thickness(0, 12, 0, 4)
        };

    /// <summary>
    /// For example, an amount of 1234.5 prints as "1234.50" and -80 prints as "-80.00".
    /// </summary>
    private static void AddLine(FlowDocument doc, string label, decimal amount)
        => doc.Blocks.Add(new Paragraph(new Run($"{label}: {amount:0.00}")));

    /// <summary>
    /// The comparative layout is used only when all three prior totals have values. If any one is
    /// missing, the whole table falls back to three columns.
    /// </summary>
    private static void AddFinancialTable(
        FlowDocument doc,
        IReadOnlyCollection<FinancialStatementLineDto> rows,
        decimal totalRevenue,
        decimal totalExpenses,
        decimal netProfitOrLoss,
        decimal? comparativeRevenue = null,
        decimal? comparativeExpenses = null,
        decimal? comparativeProfitOrLoss = null)
    {
        var hasComparative = comparativeRevenue.HasValue && comparativeExpenses.HasValue && comparativeProfitOrLoss.HasValue;
        var table = hasComparative
            ? BuildComparativeTable("Account", "Description", "Current Year", "Prior Year")
            : BuildTable("Account", "Description", "Amount");

        foreach (var row in rows)
        {
            if (hasComparative)
            {
                // Individual lines get an empty prior-year cell, so only the three totals show
                // comparatives. Negative amounts are passed as the emphasize flag, which gives
                // them the same shading as the total rows.
                table.RowGroups[0].Rows.Add(TableRow4(row.AccountCode, row.AccountName, row.Amount.ToString("0.00"), string.Empty, row.Amount < 0));
            }
            else
            {
                table.RowGroups[0].Rows.Add(TableRow(row.AccountCode, row.AccountName, row.Amount.ToString("0.00"), row.Amount < 0));
            }
        }

        if (hasComparative)
        {
            // The null-forgiving operators depend on hasComparative having confirmed that all
            // three prior values are present.
            table.RowGroups[0].Rows.Add(TableRow4(string.Empty, "Total revenue", totalRevenue.ToString("0.00"), comparativeRevenue!.Value.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow4(string.Empty, "Total expenses", totalExpenses.ToString("0.00"), comparativeExpenses!.Value.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow4(string.Empty, "Net profit/(loss)", netProfitOrLoss.ToString("0.00"), comparativeProfitOrLoss!.Value.ToString("0.00"), true));
        }
        else
        {
            table.RowGroups[0].Rows.Add(TableRow(string.Empty, "Total revenue", totalRevenue.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow(string.Empty, "Total expenses", totalExpenses.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow(string.Empty, "Net profit/(loss)", netProfitOrLoss.ToString("0.00"), true));
        }

        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Rows are written in a fixed order, assets then liabilities then equity, each sorted by
    /// account code. The totals come from the DTO rather than being summed from the rows shown.
    /// </summary>
    private static void AddFinancialPositionTable(FlowDocument doc, AnnualFinancialStatementsDto afs, AnnualFinancialStatementsDto? priorYearAfs)
    {
        var hasComparative = priorYearAfs is not null;
        var table = hasComparative
            ? BuildComparativeTable("Section", "Line item", "Current Year", "Prior Year")
            : BuildTable("Section", "Line item", "Amount");

        foreach (var row in afs.AssetLines.OrderBy(x => x.AccountCode))
        {
            if (hasComparative)
            {
                // Prior amounts are matched by account code within the same category only. A code
                // with no prior line shows 0.00, and if codes repeat, the first prior match is
                // used. Accounts that exist only in the prior year never appear as rows.
                var priorAmount = priorYearAfs!.AssetLines.FirstOrDefault(x => x.AccountCode == row.AccountCode)?.Amount ?? 0m;
                table.RowGroups[0].Rows.Add(TableRow4("Asset", $"{row.AccountCode} - {row.AccountName}", row.Amount.ToString("0.00"), priorAmount.ToString("0.00")));
            }
            else
            {
                table.RowGroups[0].Rows.Add(TableRow("Asset", $"{row.AccountCode} - {row.AccountName}", row.Amount.ToString("0.00")));
            }
        }

        foreach (var row in afs.LiabilityLines.OrderBy(x => x.AccountCode))
        {
            if (hasComparative)
            {
                var priorAmount = priorYearAfs!.LiabilityLines.FirstOrDefault(x => x.AccountCode == row.AccountCode)?.Amount ?? 0m;
                table.RowGroups[0].Rows.Add(TableRow4("Liability", $"{row.AccountCode} - {row.AccountName}", row.Amount.ToString("0.00"), priorAmount.ToString("0.00")));
            }
            else
            {
                table.RowGroups[0].Rows.Add(TableRow("Liability", $"{row.AccountCode} - {row.AccountName}", row.Amount.ToString("0.00")));
            }
        }

        foreach (var row in afs.EquityLines.OrderBy(x => x.AccountCode))
        {
            if (hasComparative)
            {
                var priorAmount = priorYearAfs!.EquityLines.FirstOrDefault(x => x.AccountCode == row.AccountCode)?.Amount ?? 0m;
                table.RowGroups[0].Rows.Add(TableRow4("Equity", $"{row.AccountCode} - {row.AccountName}", row.Amount.ToString("0.00"), priorAmount.ToString("0.00")));
            }
            else
            {
                table.RowGroups[0].Rows.Add(TableRow("Equity", $"{row.AccountCode} - {row.AccountName}", row.Amount.ToString("0.00")));
            }
        }

        // The column totals come straight from the two DTOs, so they may not equal the sum of the
        // rows above them, for example when a prior-only account has no row.
        if (hasComparative)
        {
            table.RowGroups[0].Rows.Add(TableRow4(string.Empty, "Total assets", afs.TotalAssets.ToString("0.00"), priorYearAfs!.TotalAssets.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow4(string.Empty, "Total liabilities", afs.TotalLiabilities.ToString("0.00"), priorYearAfs.TotalLiabilities.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow4(string.Empty, "Total equity", afs.TotalEquity.ToString("0.00"), priorYearAfs.TotalEquity.ToString("0.00"), true));
        }
        else
        {
            table.RowGroups[0].Rows.Add(TableRow(string.Empty, "Total assets", afs.TotalAssets.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow(string.Empty, "Total liabilities", afs.TotalLiabilities.ToString("0.00"), true));
            table.RowGroups[0].Rows.Add(TableRow(string.Empty, "Total equity", afs.TotalEquity.ToString("0.00"), true));
        }

        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Opening equity is derived rather than read: for example, total equity 500000.00 with a
    /// profit of 120000.00 gives an opening figure of 380000.00. The prior year is derived the same
    /// way from its own totals.
    /// </summary>
    private static void AddEquityMovement(FlowDocument doc, AnnualFinancialStatementsDto afs, AnnualFinancialStatementsDto? priorYearAfs)
    {
        var openingEquity = afs.TotalEquity - afs.NetProfitOrLoss;
        var hasComparative = priorYearAfs is not null;
        // Without a comparative the prior opening figure is set to 0 but is never displayed.
        var priorOpeningEquity = hasComparative ? priorYearAfs!.TotalEquity - priorYearAfs.NetProfitOrLoss : 0m;

        // This test is equivalent to checking !hasComparative, so the layout chosen here always
        // matches the rows added below.
        var table = priorYearAfs is null
            ? BuildTable("Description", "Detail", "Amount")
            : BuildComparativeTable("Description", "Detail", "Current Year", "Prior Year");

        if (hasComparative)
        {
            table.RowGroups[0].Rows.Add(TableRow4("Opening equity (estimated)", $"Start of FY {afs.FinancialYear}", openingEquity.ToString("0.00"), priorOpeningEquity.ToString("0.00")));
            table.RowGroups[0].Rows.Add(TableRow4("Profit/(loss) for year", "From Income Statement", afs.NetProfitOrLoss.ToString("0.00"), priorYearAfs!.NetProfitOrLoss.ToString("0.00")));
            // Because opening equity was computed as closing minus profit, opening plus profit
            // always equals closing in this table.
            table.RowGroups[0].Rows.Add(TableRow4("Closing equity", $"End of FY {afs.FinancialYear}", afs.TotalEquity.ToString("0.00"), priorYearAfs.TotalEquity.ToString("0.00"), true));
        }
        else
        {
            table.RowGroups[0].Rows.Add(TableRow("Opening equity (estimated)", $"Start of FY {afs.FinancialYear}", openingEquity.ToString("0.00")));
            table.RowGroups[0].Rows.Add(TableRow("Profit/(loss) for year", "From Income Statement", afs.NetProfitOrLoss.ToString("0.00")));
            table.RowGroups[0].Rows.Add(TableRow("Closing equity", $"End of FY {afs.FinancialYear}", afs.TotalEquity.ToString("0.00"), true));
        }

        doc.Blocks.Add(table);
        doc.Blocks.Add(new Paragraph(new Italic(new Run("Note: Opening equity is estimated from available annual totals. For audited statements include prior-year signed balances and distributions."))));
    }

    /// <summary>
    /// The note numbers are fixed text. When no prior year is supplied, note 5 is skipped and the
    /// equity note still reads as 6.
    /// </summary>
    private static void AddNotes(FlowDocument doc, AnnualFinancialStatementsDto afs, AnnualFinancialStatementsDto? priorYearAfs)
    {
        doc.Blocks.Add(new Paragraph(new Run("1. Basis of preparation: IFRS presentation based on ledger balances for the selected financial year.")));
        doc.Blocks.Add(new Paragraph(new Run("2. Revenue: sourced from income statement revenue accounts.")));
        doc.Blocks.Add(new Paragraph(new Run("3. Expenses: sourced from expense accounts.")));
        doc.Blocks.Add(new Paragraph(new Run("4. Assets, liabilities and equity: sourced from year-end balance sheet accounts.")));
        if (priorYearAfs is not null)
        {
            doc.Blocks.Add(new Paragraph(new Run($"5. Comparative information included for FY {priorYearAfs.FinancialYear}.")));
        }

        // The equity note is added only when there are equity lines, and it lists them in
        // account-code order with two-decimal amounts.
        if (afs.EquityLines.Any())
        {
            var equityBreakdown = string.Join(", ", afs.EquityLines.OrderBy(x => x.AccountCode).Select(x => $"{x.AccountCode} {x.AccountName} ({x.Amount:0.00})"));
            doc.Blocks.Add(new Paragraph(new Run($"6. Equity composition: {equityBreakdown}.")));
        }
    }

    /// <summary>
    /// Column widths of 120, 300 and 120 device-independent units total 540. The header row goes
    /// into the table's single row group, which callers reach as RowGroups[0].
    /// </summary>
    private static Table BuildTable(string c1, string c2, string c3)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 8) };
        table.Columns.Add(new TableColumn { Width = new GridLength(120) });
        table.Columns.Add(new TableColumn { Width = new GridLength(300) });
        table.Columns.Add(new TableColumn { Width = new GridLength(120) });

        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        group.Rows.Add(HeaderRow(c1, c2, c3));
        return table;
    }

    /// <summary>
    /// Uses the same fixed background colour as the header row built inside BuildComparativeTable,
    /// so three-column and four-column tables look alike.
    /// </summary>
    private static TableRow HeaderRow(string c1, string c2, string c3)
    {
        var row = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)) };
        row.Cells.Add(HeaderCell(c1));
        row.Cells.Add(HeaderCell(c2));
        row.Cells.Add(HeaderCell(c3));
        return row;
    }

    /// <summary>
    /// Header text is bold and white, with thin white borders between the cells.
    /// </summary>
    private static TableCell HeaderCell(string text)
        => new(new Paragraph(new Bold(new Run(text))))
        {
            Padding = new Thickness(6),
            Foreground = Brushes.White,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(0.4)
        };

    /// <summary>
    /// The amount in the third column is right-aligned so that decimals line up. The emphasize
    /// shading uses the same colour as in TableRow4.
    /// </summary>
    private static TableRow TableRow(string c1, string c2, string c3, bool emphasize = false)
    {
        var row = new TableRow();
        if (emphasize)
        {
            row.Background = new SolidColorBrush(Color.FromRgb(0xED, 0xF2, 0xF7));
        }

        row.Cells.Add(DataCell(c1));
        row.Cells.Add(DataCell(c2));
        row.Cells.Add(DataCell(c3, TextAlignment.Right));
        return row;
    }

    /// <summary>
    /// The widths of 100, 240, 100 and 100 also total 540, so comparative tables take the same
    /// width as the three-column ones. The header row is built inline here rather than through
    /// HeaderRow, which only accepts three cells.
    /// </summary>
    private static Table BuildComparativeTable(string c1, string c2, string c3, string c4)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 8) };
        table.Columns.Add(new TableColumn { Width = new GridLength(100) });
        table.Columns.Add(new TableColumn { Width = new GridLength(240) });
        table.Columns.Add(new TableColumn { Width = new GridLength(100) });
        table.Columns.Add(new TableColumn { Width = new GridLength(100) });

        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        var headerRow = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)) };
        headerRow.Cells.Add(HeaderCell(c1));
        headerRow.Cells.Add(HeaderCell(c2));
        headerRow.Cells.Add(HeaderCell(c3));
        headerRow.Cells.Add(HeaderCell(c4));
        group.Rows.Add(headerRow);
        return table;
    }

    /// <summary>
    /// Both amount columns are right-aligned. Emphasis shades the whole row, which is how total
    /// rows and negative line amounts stand out.
    /// </summary>
    private static TableRow TableRow4(string c1, string c2, string c3, string c4, bool emphasize = false)
    {
        var row = new TableRow();
        if (emphasize)
        {
            row.Background = new SolidColorBrush(Color.FromRgb(0xED, 0xF2, 0xF7));
        }

        row.Cells.Add(DataCell(c1));
        row.Cells.Add(DataCell(c2));
        row.Cells.Add(DataCell(c3, TextAlignment.Right));
        row.Cells.Add(DataCell(c4, TextAlignment.Right));
        return row;
    }

    /// <summary>
    /// Text columns default to left alignment, and every data cell gets the same padding and a thin
    /// light-grey border.
    /// </summary>
    private static TableCell DataCell(string text, TextAlignment alignment = TextAlignment.Left)
        => new(new Paragraph(new Run(text)) { TextAlignment = alignment })
        {
            Padding = new Thickness(6),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0xDC, 0xDC)),
            BorderThickness = new Thickness(0.4)
        };

    /// <summary>
    /// Reuses the preview window type nested in CustomerStatementPrinter, which receives the
    /// finished document and title. ShowDialog blocks until the window closes, and its result is
    /// ignored.
    /// </summary>
    private static void ShowPreview(FlowDocument document, string title, Window? owner)
    {
        var window = new CustomerStatementPrinter.StatementPreviewWindow(document, title)
        {
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.ShowDialog();
    }
}
