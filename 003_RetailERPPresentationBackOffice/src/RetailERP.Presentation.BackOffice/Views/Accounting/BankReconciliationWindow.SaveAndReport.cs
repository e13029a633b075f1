/*
 * Saves a bank reconciliation header and produces its reports: a print preview, an emailed table
 * and a CSV file. SaveReconciliationHeaderAsync works out the difference between statement and
 * book balance. It then inserts or updates the reconciliation row in a fresh database context and
 * records an audit entry in a separate service scope. The three report handlers read the same
 * window state: the selected bank account, the statement date, the statement balance text, the
 * summary text boxes and _statementRows. Each handler lists statement lines ordered by date and
 * then description.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Audit;
using RetailERP.Domain.Entities;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.Reporting;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankReconciliationWindow : Window
{
    /// <summary>
    /// Inserts the reconciliation on first save and updates the same row on later saves, using
    /// _currentReconciliationId to tell which case applies. Fails if no bank account is selected,
    /// if no financial period is flagged current, or if the remembered row no longer exists.
    /// </summary>
    private async Task SaveReconciliationHeaderAsync(bool isComplete)
    {
        if (_currentBankAccountId is null)
            throw new InvalidOperationException("No bank account selected.");

        var statementBalance = ParseDecimalSafe(TxtStatementBalance.Text);
        var bookBalance = _bookBalanceGl;
        // Positive when the statement shows more than the ledger, for example statement 1,250.00
        // and book 1,200.00 give 50.00.
        var difference = statementBalance - bookBalance;

        await using var db = CreateDbContext();
        // The current period is looked up before the branch, so even an update of an existing
        // reconciliation throws when no period is current. Only a new row stores the period id.
        var period = await db.FinancialPeriods.AsNoTracking()
            .Where(x => x.IsCurrent)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
        if (period is null)
            throw new InvalidOperationException("No active financial period found.");

        var currentUser = CurrentUserSession.Current;

        BankReconciliationEntity recon;
        if (_currentReconciliationId.HasValue)
        {
            // Loaded with tracking so the assignments below are written by SaveChangesAsync.
            // BankAccountId and PeriodId are never changed on update.
            recon = await db.BankReconciliations
                        .FirstOrDefaultAsync(x => x.Id == _currentReconciliationId.Value)
                        .ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Reconciliation record not found.");

            recon.StatementClosingBalance = statementBalance;
            recon.BookBalance = bookBalance;
            recon.Difference = difference;
            recon.IsComplete = isComplete;
            recon.UpdatedUtc = DateTime.UtcNow;
            // Reconciler and time are only written when completing. A later save with isComplete
            // false leaves any earlier values in place.
            if (isComplete)
            {
                recon.ReconciledByUserId = currentUser?.UserId;
                recon.ReconciledAt = DateTime.UtcNow;
            }
        }
        else
        {
            recon = new BankReconciliationEntity
            {
                Id = Guid.NewGuid(),
                BankAccountId = _currentBankAccountId.Value,
                PeriodId = period.Id,
                StatementClosingBalance = statementBalance,
                BookBalance = bookBalance,
                Difference = difference,
                IsComplete = isComplete,
                ReconciledByUserId = isComplete ? currentUser?.UserId : null,
                ReconciledAt = isComplete ? DateTime.UtcNow : null,
                CreatedUtc = DateTime.UtcNow
            };
            db.BankReconciliations.Add(recon);
            // The new id is remembered so the next save takes the update branch.
            _currentReconciliationId = recon.Id;
        }

        await db.SaveChangesAsync().ConfigureAwait(false);

        // Runs after the reconciliation's own SaveChangesAsync. If auditing throws, the
        // reconciliation stays saved but the exception still reaches the caller.
        await RecordBankReconciliationAuditAsync(recon, isComplete).ConfigureAwait(false);
        UpdateSummary();
    }

    /// <summary>
    /// Builds a FlowDocument report from the current window state and opens it in a preview.
    /// Nothing is read from the database here.
    /// </summary>
    private void BtnPrintReport_Click(object sender, RoutedEventArgs e)
    {
        if (_currentBankAccountId is null)
        {
            StatusText.Text = "Load a bank account before printing.";
            return;
        }

        var bankName = (CmbBankAccount.SelectedItem as BankAccountItem)?.Name ?? "Bank account";
        var statementDate = StatementDatePicker.SelectedDate?.ToString("dd MMM yyyy") ?? DateTime.Today.ToString("dd MMM yyyy");
        var statementBalance = ParseDecimalSafe(TxtStatementBalance.Text);
        // Sums amounts of lines not yet reconciled, for example unreconciled lines of 100.00 and
        // -40.00 give 60.00.
        var unmatchedTotal = _statementRows.Where(x => !x.IsReconciled).Sum(x => x.Amount);
        var matchedCount = _statementRows.Count(x => x.IsReconciled);

        var preparedBy = ReportExportService.BuildPreparedByDisplay();
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            PagePadding = new Thickness(50),
            ColumnWidth = double.MaxValue
        };
        doc.Blocks.Add(new Paragraph(new Bold(new Run("Bank Reconciliation Report"))) { FontSize = 18 });
        doc.Blocks.Add(new Paragraph(new Run("Bank Account: " + bankName)));
        doc.Blocks.Add(new Paragraph(new Run("Statement Date: " + statementDate)));
        doc.Blocks.Add(new Paragraph(new Run("Prepared By: " + preparedBy)));
        doc.Blocks.Add(new Paragraph(new Run($"Prepared On: {DateTime.Now:dd MMM yyyy HH:mm}")));
        doc.Blocks.Add(new Paragraph(new Bold(new Run("Summary"))) { Margin = new Thickness(0, 12, 0, 4) });
        doc.Blocks.Add(new Paragraph(new Run($"Statement balance: {statementBalance:0.00}")));
        // Book balance and difference are copied as displayed, not recomputed, so they match
        // whatever UpdateSummary last wrote.
        doc.Blocks.Add(new Paragraph(new Run("Book balance (GL): " + TxtSummaryBookBalance.Text)));
        doc.Blocks.Add(new Paragraph(new Run($"Unreconciled total: {unmatchedTotal:0.00}")));
        doc.Blocks.Add(new Paragraph(new Run("Difference: " + TxtSummaryDifference.Text)));
        doc.Blocks.Add(new Paragraph(new Run($"Matched statement lines: {matchedCount} / {_statementRows.Count}")));

        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 10, 0, 8) };
        // Five fixed widths, one per header cell and data cell built below.
        table.Columns.Add(new TableColumn { Width = new GridLength(110) });
        table.Columns.Add(new TableColumn { Width = new GridLength(280) });
        table.Columns.Add(new TableColumn { Width = new GridLength(95) });
        table.Columns.Add(new TableColumn { Width = new GridLength(120) });
        table.Columns.Add(new TableColumn { Width = new GridLength(80) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        group.Rows.Add(HeaderRow("Date", "Description", "Amount", "Reference", "Matched"));
        foreach (var row in _statementRows.OrderBy(x => x.StatementDate).ThenBy(x => x.Description))
        {
            group.Rows.Add(DataRow(
                row.StatementDate.ToString("dd/MM/yyyy"),
                row.Description,
                row.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                row.Reference ?? string.Empty,
                string.IsNullOrEmpty(row.MatchLabel) ? "No" : row.MatchLabel,
                row.IsReconciled));
        }
        doc.Blocks.Add(new Paragraph(new Bold(new Run("Statement Lines"))) { Margin = new Thickness(0, 12, 0, 4) });
        doc.Blocks.Add(table);

        ReportExportService.ShowPreview(this, "Bank Reconciliation Report", doc);
        StatusText.Text = "Preview opened.";
    }

    /// <summary>
    /// Sends the same summary and statement lines as the printed report through
    /// AccountingReportEmailHelper, as one five-column table. As an async void handler, it catches
    /// every failure itself and reports it in the status text and a message box.
    /// </summary>
    private async void BtnEmailReport_Click(object sender, RoutedEventArgs e)
    {
        if (_currentBankAccountId is null)
        {
            StatusText.Text = "Load a bank account before emailing.";
            MessageBox.Show(this, "Load a bank account before emailing.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var bankName = (CmbBankAccount.SelectedItem as BankAccountItem)?.Name ?? "Bank account";
            var statementDate = StatementDatePicker.SelectedDate?.ToString("dd MMM yyyy") ?? DateTime.Today.ToString("dd MMM yyyy");
            var slug = StatementDatePicker.SelectedDate?.ToString("yyyyMMdd") ?? DateTime.Today.ToString("yyyyMMdd");
            var statementBalance = ParseDecimalSafe(TxtStatementBalance.Text);
            var unmatchedTotal = _statementRows.Where(x => !x.IsReconciled).Sum(x => x.Amount);
            var matchedCount = _statementRows.Count(x => x.IsReconciled);

            var headers = new[] { "Date", "Description", "Amount", "Reference", "Matched" };
            // Summary facts are packed into rows padded to five cells so they share the header
            // layout, with section marker rows before the summary and the lines.
            var rows = new List<string[]>
            {
                new[] { "SUMMARY", "", "", "", "" },
                new[] { "", "Bank Account", bankName, "", "" },
                new[] { "", "Statement Date", statementDate, "", "" },
                new[] { "", "Prepared By", ReportExportService.BuildPreparedByDisplay(), "", "" },
                new[] { "", "Statement balance", statementBalance.ToString("N2"), "", "" },
                new[] { "", "Book balance (GL)", TxtSummaryBookBalance.Text, "", "" },
                new[] { "", "Unreconciled total", unmatchedTotal.ToString("N2"), "", "" },
                new[] { "", "Difference", TxtSummaryDifference.Text, "", "" },
                new[] { "", "Matched lines", $"{matchedCount} / {_statementRows.Count}", "", "" },
                new[] { "STATEMENT LINES", "", "", "", "" }
            };
            foreach (var row in _statementRows.OrderBy(x => x.StatementDate).ThenBy(x => x.Description))
            {
                rows.Add(new[]
                {
                    row.StatementDate.ToString("dd/MM/yyyy"),
                    row.Description,
                    row.Amount.ToString("N2"),
                    row.Reference ?? string.Empty,
                    string.IsNullOrEmpty(row.MatchLabel) ? "No" : row.MatchLabel
                });
            }

            await AccountingReportEmailHelper.SendAsync(
                this,
                reportTitle: "Bank Reconciliation Report",
                fileName: "BankReconciliation_" + slug,
                subtitle: $"{bankName} — Statement {statementDate}",
                headers: headers,
                rows: rows).ConfigureAwait(true);

            StatusText.Text = "Email compose opened.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Email failed.";
            MessageBox.Show(this, ex.Message, "Email Bank Reconciliation", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Writes the CSV from BuildBankReconCsv to a path the user picks. A false result from
    /// TrySaveCsv is reported as a cancellation.
    /// </summary>
    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_currentBankAccountId is null)
        {
            StatusText.Text = "Load a bank account before exporting.";
            return;
        }

        var bankName = (CmbBankAccount.SelectedItem as BankAccountItem)?.Name ?? "Bank account";
        var periodKey = StatementDatePicker.SelectedDate?.ToString("yyyyMMdd") ?? DateTime.Today.ToString("yyyyMMdd");
        var suggestedName = "bank_reconciliation_" + periodKey + ".csv";
        var csv = BuildBankReconCsv(bankName);
        if (!ReportExportService.TrySaveCsv(this, suggestedName, csv, out var savedPath))
        {
            StatusText.Text = "Export cancelled.";
            return;
        }

        StatusText.Text = "Bank reconciliation exported to " + savedPath;
    }

    /// <summary>
    /// Writes an audit entry through an AuditRecorder resolved from its own DI scope, separate from
    /// the context that saved the reconciliation. The action is "Reconciled" or "Saved", keyed by
    /// reconciliation id and bank account id. The balances, formatted as N2, are also passed in a
    /// dictionary.
    /// </summary>
    private static async Task RecordBankReconciliationAuditAsync(BankReconciliationEntity recon, bool isComplete)
    {
        using var scope = App.Services.CreateScope();
        var auditRecorder = scope.ServiceProvider.GetRequiredService<AuditRecorder>();
        var auditDb = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
        await auditRecorder.RecordAsync(
            isComplete ? "Reconciled" : "Saved",
            "BankReconciliation",
            recon.Id.ToString(),
            recon.BankAccountId.ToString(),
            isComplete
                ? $"Bank reconciliation completed (difference {recon.Difference:N2})"
                : $"Bank reconciliation saved (difference {recon.Difference:N2})",
            new Dictionary<string, string>
            {
                ["statementBalance"] = recon.StatementClosingBalance.ToString("N2"),
                ["bookBalance"] = recon.BookBalance.ToString("N2"),
                ["difference"] = recon.Difference.ToString("N2"),
                ["isComplete"] = isComplete.ToString()
            }).ConfigureAwait(false);
        // Saves the scoped RetailErpDbContext after the recorder call, inside the same scope that
        // is disposed when the method returns.
        await auditDb.SaveChangesAsync().ConfigureAwait(false);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each call returns a new, unshared context built from the resolved connection string. Callers
    /// own it and must dispose it, as the await using in the save method does.
    /// </summary>
    private static RetailErpDbContext CreateDbContext()
    {
        var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options;
        return new RetailErpDbContext(options);
    }

    /// <summary>
    /// Tries invariant culture first, so "1234.50" reads the same on every machine. Only text the
    /// invariant rules reject is tried in the current culture. Null, blank or unparseable text
    /// gives 0 rather than an exception. A comma-decimal entry such as "1,5" is accepted by the
    /// invariant pass as 15, because NumberStyles.Number allows the comma as a group separator.
    /// </summary>
    private static decimal ParseDecimalSafe(string? raw)
    {
        var sane = (raw ?? string.Empty).Trim();
        if (decimal.TryParse(sane, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v))
            return v;
        if (decimal.TryParse(sane, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out v))
            return v;
        return 0m;
    }
    /// <summary>
    /// Builds the CSV with a three-column summary block, a blank line, and a six-column
    /// statement-line block. Unlike the other reports, it includes the matched journal entry id and
    /// shows Yes/No instead of the match label.
    /// </summary>
    private string BuildBankReconCsv(string bankName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Section,Field,Value");
        sb.AppendLine($",Bank Account,\"{EscapeCsv(bankName)}\"");
        sb.AppendLine($",Statement Date,\"{EscapeCsv(StatementDatePicker.SelectedDate?.ToString("dd/MM/yyyy") ?? string.Empty)}\"");
        sb.AppendLine($",Statement Balance,{ParseDecimalSafe(TxtStatementBalance.Text).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($",Book Balance (GL),{ParseDecimalSafe(TxtSummaryBookBalance.Text).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
        // The unreconciled figure comes from the summary text box, not from summing _statementRows
        // as the print and email reports do.
        sb.AppendLine($",Unreconciled,{ParseDecimalSafe(TxtSummaryUnreconciled.Text).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($",Difference,{ParseDecimalSafe(TxtSummaryDifference.Text).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine($",Prepared By,\"{EscapeCsv(ReportExportService.BuildPreparedByDisplay())}\"");
        sb.AppendLine($",Prepared On,\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");
        sb.AppendLine();
        sb.AppendLine("Statement Lines");
        sb.AppendLine("Date,Description,Amount,Reference,Matched,Matched Journal Entry");
        foreach (var row in _statementRows.OrderBy(x => x.StatementDate).ThenBy(x => x.Description))
        {
            sb.AppendLine(string.Join(",",
                row.StatementDate.ToString("yyyy-MM-dd"),
                EscapeCsv(row.Description),
                row.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                EscapeCsv(row.Reference ?? string.Empty),
                row.IsReconciled ? "Yes" : "No",
                row.MatchedJournalEntryId?.ToString() ?? string.Empty));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Wraps a value in quotes and doubles inner quotes only when it holds a comma, quote, CR or
    /// LF. For example, He said "hi", ok becomes "He said ""hi"", ok", while plain text passes
    /// through unchanged.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        return value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    /// <summary>
    /// Header row for the printed statement-line table: dark background with white bold text from
    /// HeaderCell. It expects exactly the five column titles.
    /// </summary>
    private static TableRow HeaderRow(string c1, string c2, string c3, string c4, string c5)
    {
        var row = new TableRow { Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)) };
        row.Cells.Add(HeaderCell(c1));
        row.Cells.Add(HeaderCell(c2));
        row.Cells.Add(HeaderCell(c3));
        row.Cells.Add(HeaderCell(c4));
        row.Cells.Add(HeaderCell(c5));
        return row;
    }

    /// <summary>
    /// Reconciled lines get a light green background. A null description becomes an empty cell, so
    /// every row keeps five cells aligned with the table columns.
    /// </summary>
    private static TableRow DataRow(string c1, string? c2, string c3, string c4, string c5, bool matched)
    {
        var row = new TableRow();
        if (matched)
            row.Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xF5, 0xE9));
        row.Cells.Add(DataCell(c1));
        row.Cells.Add(DataCell(c2 ?? string.Empty));
        row.Cells.Add(DataCell(c3));
        row.Cells.Add(DataCell(c4));
        row.Cells.Add(DataCell(c5));
        return row;
    }

    /// <summary>
    /// Plain cell with a thin light-gray border and padding matching HeaderCell, so header and data
    /// columns line up.
    /// </summary>
    private static TableCell DataCell(string text)
    {
        return new TableCell(new Paragraph(new Run(text)))
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0.4),
            Padding = new Thickness(5)
        };
    }

    /// <summary>
    /// White foreground and border so the bold text and cell edges stand out on the dark row
    /// background set by HeaderRow.
    /// </summary>
    private static TableCell HeaderCell(string text)
    {
        return new TableCell(new Paragraph(new Bold(new Run(text))))
        {
            Foreground = Brushes.White,
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(0.4),
            Padding = new Thickness(5)
        };
    }
}
