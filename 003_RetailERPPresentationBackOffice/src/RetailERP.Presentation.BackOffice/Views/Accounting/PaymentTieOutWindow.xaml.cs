/*
 * A back-office window that checks a bank account's imported statement lines against the journal
 * lines posted to that account's GL account, plus the lines on the account with code "1100", over
 * a chosen range of days. After a permission check on load, it fills the bank account combo. Each
 * Analyse run opens its own database context and loads the statement lines and both sets of
 * journal lines. It drops year-end carry-forward journals, then hands everything to
 * BuildPaymentTieOutReport.Execute and shows the resulting buckets and totals. The latest result
 * is kept in a field so CSV export works only after a successful Analyse.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.Reporting;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

/// <summary>
/// Payment Tie-Out: bank statement totals per bucket vs GL bank totals.
/// </summary>
public partial class PaymentTieOutWindow : Window
{
    /// <summary>
    /// Null until the first run reaches Execute; after that CSV export reads it. If a later run
    /// fails before Execute, the previous result stays.
    /// </summary>
    private BuildPaymentTieOutReport.Result? _lastResult;

    public PaymentTieOutWindow()
    {
        InitializeComponent();
        // ConfigureAwait(true) keeps each continuation on the UI thread, so the method can touch
        // controls after its awaits.
        Loaded += async (_, _) => await OnLoadedAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Each call resolves the connection string from the application base directory and returns a
    /// new context, which the caller must dispose (both callers use await using).
    /// </summary>
    private RetailErpDbContext CreateDbContext()
    {
        var root = AppContext.BaseDirectory;
        var cs = RetailErpConnectionStringResolver.Resolve(null, root);
        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs)
            .Options;
        return new RetailErpDbContext(options);
    }

    private async Task OnLoadedAsync()
    {
        // The permission check runs first, so a user without access gets the warning and the
        // window closes before any query runs.
        if (!EnsurePermission())
        {
            Close();
            return;
        }

        DpTo.SelectedDate = DateTime.Today;
        DpFrom.SelectedDate = DateTime.Today.AddMonths(-1);
        try
        {
            await LoadBankAccountsAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Payment Tie-Out", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadBankAccountsAsync()
    {
        await using var db = CreateDbContext();

        // Default accounts sort first, then by name, so selecting index 0 below picks a default
        // account when one exists.
        var banks = await db.BankAccounts.AsNoTracking()
            .OrderByDescending(x => x.IsDefault)
            .ThenBy(x => x.Name)
            .ToListAsync()
            .ConfigureAwait(true);

        var glIds = banks.Select(x => x.GLAccountId).Distinct().ToList();
        var accounts = await db.Accounts.AsNoTracking()
            .Where(x => glIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Code })
            .ToListAsync()
            .ConfigureAwait(true);
        // Codes come from one query over the distinct GL ids; a null code maps to the fallback
        // "1110", the same fallback as an id with no matching account.
        var codeMap = accounts.ToDictionary(x => x.Id, x => x.Code ?? "1110");

        // The display name adds the bank name in brackets only when one is set, e.g. Name "Main"
        // with BankName "City" gives "Main (City)".
        var items = banks.Select(b => new BankAccountItem
        {
            Id = b.Id,
            GlAccountId = b.GLAccountId,
            GlCode = codeMap.TryGetValue(b.GLAccountId, out var code) ? code : "1110",
            DisplayName = string.IsNullOrWhiteSpace(b.BankName)
                ? b.Name
                : $"{b.Name} ({b.BankName})",
        }).ToList();

        CmbBankAccount.ItemsSource = items;
        // With no bank accounts the combo stays empty, and Analyse then only shows "Select a bank
        // account.".
        if (items.Count > 0)
            CmbBankAccount.SelectedIndex = 0;
    }

    /// <summary>
    /// Because this is an async void handler, the catch here is what keeps a failed run from
    /// escaping as an unhandled exception. The button is disabled during the run and re-enabled in
    /// finally, even after an error.
    /// </summary>
    private async void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnLoad.IsEnabled = false;
            await AnalyseAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Payment Tie-Out", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnLoad.IsEnabled = true;
        }
    }

    private async Task AnalyseAsync()
    {
        if (CmbBankAccount.SelectedItem is not BankAccountItem bank)
        {
            MessageBox.Show(this, "Select a bank account.", "Payment Tie-Out", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Blank pickers fall back to the same defaults set on load, and a reversed range is
        // swapped. For example, from the 10th to the 1st becomes the 1st to the 10th. Both ends
        // are whole days and inclusive.
        var from = (DpFrom.SelectedDate ?? DateTime.Today.AddMonths(-1)).Date;
        var to = (DpTo.SelectedDate ?? DateTime.Today).Date;
        if (from > to)
            (from, to) = (to, from);

        await using var db = CreateDbContext();

        // Statement dates are compared directly with the local from/to, inclusive at both ends.
        var statementRaw = await db.BankStatementLines.AsNoTracking()
            .Where(x => x.BankAccountId == bank.Id && x.StatementDate >= from && x.StatementDate <= to)
            .Select(x => new { x.StatementDate, x.Description, x.Amount, x.Reference })
            .ToListAsync()
            .ConfigureAwait(true);

        var statementLines = statementRaw
            .Select(x => new BuildPaymentTieOutReport.StatementLineInput(
                x.StatementDate,
                x.Description,
                x.Amount,
                x.Reference))
            .ToList();

        // Local calendar dates on journal lines (saved from Today) vs UTC-stored EntryDateUtc.
        var fromUtc = DateTime.SpecifyKind(from, DateTimeKind.Local).ToUniversalTime();
        // The upper bound is local midnight after the last day, so the whole last local day is
        // included. In UTC+2, a range of 1 to 30 June becomes 31 May 22:00 UTC up to 30 June 22:00
        // UTC, exclusive.
        var toUtcExclusive = DateTime.SpecifyKind(to.AddDays(1), DateTimeKind.Local).ToUniversalTime();

        // Amount is debit minus credit, so a debit to the bank GL account counts as positive.
        // Reference falls back to the journal number and then to an empty string, and description
        // falls back to the entry reference. This gives the carry-forward check and the report
        // non-null text.
        var glRaw = await db.JournalEntryLines.AsNoTracking()
            .Join(
                db.JournalEntries.AsNoTracking(),
                line => line.JournalEntryId,
                entry => entry.Id,
                (line, entry) => new { line, entry })
            .Where(x => x.line.AccountId == bank.GlAccountId
                        && x.entry.EntryDateUtc >= fromUtc
                        && x.entry.EntryDateUtc < toUtcExclusive)
            .Select(x => new
            {
                x.entry.EntryDateUtc,
                Reference = x.entry.Reference ?? x.entry.JournalNumber ?? string.Empty,
                Description = x.line.Description ?? x.entry.Reference ?? string.Empty,
                Amount = x.line.Debit - x.line.Credit,
            })
            .ToListAsync()
            .ConfigureAwait(true);

        // The year-end's carry-forward journals are not money in or out, as Cash & Bank leaves them out.
        var glLines = glRaw
            .Where(x => !AccountingCarryForwardJournal.IsYearEndJournalReference(x.Reference))
            .Select(x => new BuildPaymentTieOutReport.JournalLineInput(
                ToLocalCalendarDate(x.EntryDateUtc),
                x.Reference,
                x.Description,
                x.Amount))
            .ToList();

        // Starts empty so Execute still receives a list when no account has code "1100".
        var cashGlRaw = new List<BuildPaymentTieOutReport.JournalLineInput>();
        // Takes the first account with code "1100" without any ordering. The result is null when
        // there is none, and then the cash query is skipped.
        var cashAccountId = await db.Accounts.AsNoTracking()
            .Where(x => x.Code == "1100")
            .Select(x => (Guid?)x.Id)
            .FirstOrDefaultAsync()
            .ConfigureAwait(true);

        if (cashAccountId.HasValue)
        {
            // Same join, date window, amount sign, fallbacks and carry-forward filter as the bank
            // query above; only the account id differs.
            var cashRaw = await db.JournalEntryLines.AsNoTracking()
                .Join(
                    db.JournalEntries.AsNoTracking(),
                    line => line.JournalEntryId,
                    entry => entry.Id,
                    (line, entry) => new { line, entry })
                .Where(x => x.line.AccountId == cashAccountId.Value
                            && x.entry.EntryDateUtc >= fromUtc
                            && x.entry.EntryDateUtc < toUtcExclusive)
                .Select(x => new
                {
                    x.entry.EntryDateUtc,
                    Reference = x.entry.Reference ?? x.entry.JournalNumber ?? string.Empty,
                    Description = x.line.Description ?? x.entry.Reference ?? string.Empty,
                    Amount = x.line.Debit - x.line.Credit,
                })
                .ToListAsync()
                .ConfigureAwait(true);

            cashGlRaw = cashRaw
                .Where(x => !AccountingCarryForwardJournal.IsYearEndJournalReference(x.Reference))
                .Select(x => new BuildPaymentTieOutReport.JournalLineInput(
                    ToLocalCalendarDate(x.EntryDateUtc),
                    x.Reference,
                    x.Description,
                    x.Amount))
                .ToList();
        }

        // Execute does the bucketing, totals, variances, status and hints from the local from/to
        // and the three line lists. The result is stored before the grid is filled, so export
        // reflects this run.
        _lastResult = BuildPaymentTieOutReport.Execute(
            from,
            to,
            bank.DisplayName,
            bank.GlCode,
            statementLines,
            glLines,
            cashGlRaw);

        // Buckets are copied into RowVm so the grid binds to simple properties, including the
        // Status text that the row style triggers read.
        var rows = _lastResult.Buckets
            .Select(b => new RowVm
            {
                Bucket = b.Bucket,
                StatementTotal = b.StatementTotal,
                StatementLines = b.StatementLines,
                GlTotal = b.GlTotal,
                GlLines = b.GlLines,
                Variance = b.Variance,
                Status = b.Status,
                Hint = b.Hint,
            })
            .ToList();

        GridRows.ItemsSource = rows;
        // A new row style object is built on every run.
        GridRows.RowStyle = CreateStatusRowStyle();

        // Display values use the current culture's N2 format and dd/MM/yyyy, unlike the CSV
        // export, which uses invariant formats.
        TxtSummary.Text =
            $"{_lastResult.SummaryNote}  |  Statement net {_lastResult.StatementGrandTotal:N2}  ·  " +
            $"GL bank net {_lastResult.GlBankGrandTotal:N2}  ·  " +
            $"Cash 1100 {_lastResult.CashOnHandTotal:N2} ({_lastResult.CashOnHandLines} lines)  ·  {from:dd/MM/yyyy}–{to:dd/MM/yyyy}";

        // Adds a prompt to import statements when the range has no statement lines.
        if (statementLines.Count == 0)
            TxtSummary.Text += "  |  No imported statement lines in this range — Import CSV / PDF in Bank Reconciliation first.";
    }

    /// <summary>
    /// Combo item; ToString supplies the text the combo shows.
    /// </summary>
    private sealed class BankAccountItem
    {
        public Guid Id { get; init; }
        public Guid GlAccountId { get; init; }
        public string GlCode { get; init; } = "1110";
        public string DisplayName { get; init; } = string.Empty;

        public override string ToString() => DisplayName;
    }

    /// <summary>
    /// Grid row model; its property names are the binding paths, and "Status" is also the path the
    /// row triggers read.
    /// </summary>
    private sealed class RowVm
    {
        public string Bucket { get; init; } = string.Empty;
        public decimal StatementTotal { get; init; }
        public int StatementLines { get; init; }
        public decimal GlTotal { get; init; }
        public int GlLines { get; init; }
        public decimal Variance { get; init; }
        public string Status { get; init; } = string.Empty;
        public string Hint { get; init; } = string.Empty;
    }

    /// <summary>
    /// DataTriggers match the Status text exactly: "Check" and "Info" each set their own row
    /// background, and any other status keeps the default.
    /// </summary>
    private static Style CreateStatusRowStyle()
    {
        var baseStyle = new Style(typeof(DataGridRow));
        var redTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Status"), Value = "Check" };
        redTrigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(255, 236, 236))));
        baseStyle.Triggers.Add(redTrigger);

        var grayTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Status"), Value = "Info" };
        grayTrigger.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(240, 244, 248))));
        baseStyle.Triggers.Add(grayTrigger);

        return baseStyle;
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // Export works from the stored result, so it writes the last successful Analyse, not
        // whatever the pickers show now.
        if (_lastResult is null)
        {
            MessageBox.Show(this, "Run Analyse first.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine("Payment Tie-Out Analyser");
        sb.AppendLine($"Bank,{Escape(_lastResult.BankAccountName)}");
        sb.AppendLine($"GL,{_lastResult.GlAccountCode}");
        sb.AppendLine($"From,{_lastResult.FromDate:yyyy-MM-dd}");
        sb.AppendLine($"To,{_lastResult.ToDate:yyyy-MM-dd}");
        sb.AppendLine($"Note,{Escape(_lastResult.SummaryNote)}");
        sb.AppendLine();
        sb.AppendLine("Bucket,StatementTotal,StatementLines,GlTotal,GlLines,Variance,Status,Hint");
        foreach (var b in _lastResult.Buckets)
        {
            // Amounts use "0.00" with the invariant culture, so the decimal mark is always a dot
            // and never adds a comma that would split a column.
            sb.Append(Escape(b.Bucket)).Append(',')
                .Append(b.StatementTotal.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                .Append(b.StatementLines).Append(',')
                .Append(b.GlTotal.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                .Append(b.GlLines).Append(',')
                .Append(b.Variance.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                .Append(Escape(b.Status)).Append(',')
                .Append(Escape(b.Hint)).AppendLine();
        }

        sb.AppendLine();
        // The totals rows start with an empty first column, so the labels sit under the
        // StatementTotal column.
        sb.AppendLine($",Statement net,{_lastResult.StatementGrandTotal.ToString("0.00", CultureInfo.InvariantCulture)}");
        sb.AppendLine($",GL bank net,{_lastResult.GlBankGrandTotal.ToString("0.00", CultureInfo.InvariantCulture)}");
        sb.AppendLine($",Cash 1100,{_lastResult.CashOnHandTotal.ToString("0.00", CultureInfo.InvariantCulture)}");

        // The file name is built from the result's dates as yyyyMMdd, e.g.
        // payment_tieout_<from>_<to>.csv.
        var defaultName = $"payment_tieout_{_lastResult.FromDate:yyyyMMdd}_{_lastResult.ToDate:yyyyMMdd}.csv";
        // When TrySaveCsv returns false, the method returns without a message.
        if (!ReportExportService.TrySaveCsv(this, defaultName, sb.ToString(), out var path))
            return;

        MessageBox.Show(this, "Saved:\n" + path, "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnOpenBankRecon_Click(object sender, RoutedEventArgs e)
    {
        // Opens non-modally, owned by this window's owner when there is one, otherwise by this
        // window.
        var w = new BankReconciliationWindow { Owner = Owner ?? this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        w.Show();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private bool EnsurePermission()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var user = CurrentUserSession.Current;
        // Holding any one of the three permissions is enough.
        if (evaluator.Can(user, "ledger.bank_reconciliation") ||
            evaluator.Can(user, "reporting.general_ledger") ||
            evaluator.Can(user, "reporting.trial_balance"))
            return true;

        MessageBox.Show(this, "You do not have permission to access Payment Tie-Out.", "Payment Tie-Out", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>Local calendar day for filter matching; unspecified kinds are treated as UTC.</summary>
    private static DateTime ToLocalCalendarDate(DateTime value)
    {
        // EntryDateUtc values with an unspecified kind are taken as UTC, and local ones are
        // converted, before the local calendar day is taken. In UTC+2, 30 June 23:00 UTC becomes 1
        // July.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };

        return utc.ToLocalTime().Date;
    }

    private static string Escape(string value)
    {
        var v = value ?? string.Empty;
        // Null becomes empty text. A value containing a quote, comma or line feed is wrapped in
        // quotes with inner quotes doubled, e.g. a "b" becomes "a ""b""".
        if (v.Contains('"') || v.Contains(',') || v.Contains('\n'))
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        return v;
    }
}
