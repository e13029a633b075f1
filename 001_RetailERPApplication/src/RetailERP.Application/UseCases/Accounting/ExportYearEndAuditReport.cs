/*
 * Turns the year-end audit report from GetYearEndAuditReport into a single text document offered
 * as a .csv file. A few summary lines come first, then a profit-and-loss section and a
 * balance-sheet section. Each section has a CSV header, one row per account and a totals line.
 */
using System.Text;
using RetailERP.Application.Dtos.Accounting;

namespace RetailERP.Application.UseCases.Accounting;

public sealed class ExportYearEndAuditReport
{
    private readonly GetYearEndAuditReport _report;

    public ExportYearEndAuditReport(GetYearEndAuditReport report)
    {
        _report = report ?? throw new ArgumentNullException(nameof(report));
    }

    public async Task<Result> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var report = await _report.ExecuteAsync(cancellationToken);

        var sb = new StringBuilder();
        sb.AppendLine("RETAIL ERP - YEAR END AUDIT REPORT");
        sb.AppendLine($"Closing Financial Year: {report.ClosingFinancialYear}");
        sb.AppendLine($"Opening Financial Year: {report.OpeningFinancialYear}");
        sb.AppendLine($"Current Period: {report.CurrentPeriod.PeriodNumber}");
        sb.AppendLine($"Retained Earnings Account: {report.RetainedEarningsAccountCode} - {report.RetainedEarningsAccountName}");
        sb.AppendLine($"Profit/Loss Movement: {report.ProfitAndLossNetMovement:N2}");
        sb.AppendLine();

        sb.AppendLine("PROFIT AND LOSS ACCOUNTS");
        sb.AppendLine("AccountCode,AccountName,Debit,Credit");
        foreach (var line in report.ProfitAndLossAccounts)
        {
            // Rows use invariant culture with two decimals and no group separators. Only the
            // account name is quoted, with embedded quotes doubled, so a comma in a name stays
            // inside one field; the account code is written unquoted.
            sb.AppendLine(FormattableString.Invariant($"{line.AccountCode},\"{line.AccountName.Replace("\"", "\"\"")}\",{line.Debit:F2},{line.Credit:F2}"));
        }
        sb.AppendLine();
        // Totals and the summary movement use the current culture's N2 format, which can insert
        // group separators such as commas, so these lines do not follow the row format above.
        sb.AppendLine($"P&L Totals: Debit={report.ProfitAndLossTotalDebit:N2}, Credit={report.ProfitAndLossTotalCredit:N2}");
        sb.AppendLine();

        sb.AppendLine("BALANCE SHEET ACCOUNTS");
        sb.AppendLine("AccountCode,AccountName,Debit,Credit");
        foreach (var line in report.BalanceSheetAccounts)
        {
            sb.AppendLine(FormattableString.Invariant($"{line.AccountCode},\"{line.AccountName.Replace("\"", "\"\"")}\",{line.Debit:F2},{line.Credit:F2}"));
        }
        sb.AppendLine();
        sb.AppendLine($"Balance Sheet Totals: Debit={report.BalanceSheetTotalDebit:N2}, Credit={report.BalanceSheetTotalCredit:N2}");

        return new Result(
            FileName: $"YearEndAudit_{report.ClosingFinancialYear}.csv",
            Content: sb.ToString());
    }

    public sealed record Result(string FileName, string Content);
}
