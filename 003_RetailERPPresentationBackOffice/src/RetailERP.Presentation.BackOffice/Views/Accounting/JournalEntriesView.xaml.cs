/*
 * Lists journal entries in a grid, filtered by a date range and a search text, and lets the user
 * print or email the list, open one entry's details or create a new entry through a dialog. When
 * the control loads, it first fills the date pickers from the current financial period and then
 * runs the first query. LoadAsync reads the filters from the controls, runs raw SQL through a
 * fresh RetailErpDbContext connection, binds the rows to the grid and keeps them in _printRows,
 * which the print and email handlers read. The details window is filled from two queries on one
 * connection. A reflection helper builds the journal DTOs by matching constructor parameter names
 * to values taken from the dialog.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class JournalEntriesView : UserControl
{
    /// <summary>
    /// Rows from the last successful load, shared with the grid. Print and email read these rows,
    /// not the current filter. A failed load leaves the old list here but disables both buttons.
    /// </summary>
    private List<JournalEntryRow> _printRows = new List<JournalEntryRow>();

    /// <summary>
    /// Nothing is queried in the constructor. Filling the pickers and loading the list wait for the
    /// Loaded event, when the named controls exist.
    /// </summary>
    public JournalEntriesView()
    {
        InitializeComponent();

        Loaded += JournalEntriesView_Loaded;
    }

    private async void JournalEntriesView_Loaded(object sender, RoutedEventArgs e)
    {
        // The pickers must be set before LoadAsync runs, so that the first query is already
        // limited to the current period.
        await InitializeDateRangeAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Pre-fills the date range filters with the current active financial period.
    /// Silently does nothing if no period is configured.
    /// </summary>
    private async Task InitializeDateRangeAsync()
    {
        try
        {
            // The scope and the repository resolved from it live only for this call.
            using var scope = App.Services.CreateScope();
            var accounting = scope.ServiceProvider.GetRequiredService<IAccountingRepository>();
            var period = await accounting.GetCurrentFinancialPeriodAsync().ConfigureAwait(true);
            if (period is null) return;

            FromDatePicker.SelectedDate = period.StartDate.Date;
            var today = DateTime.Today;
            // The end date is capped at the period end. While today falls inside the period, To is
            // today; once the period has ended, To is the period's last day.
            ToDatePicker.SelectedDate = today <= period.EndDate.Date ? today : period.EndDate.Date;
        }
        catch { /* non-critical — leave pickers empty */ }
    }

    // ------------------------
    // UI event handlers
    // ------------------------

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        // Checks the cached rows rather than the grid, so the check matches what will be printed.
        if (_printRows.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "No journal entries to print.", "Print",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The dates passed to the printer are read from the pickers at click time, not taken from
        // the filter that produced _printRows.
        var filter = GetFilters();
        // The printer row takes non-null strings, so a missing journal number or reference prints
        // as empty.
        var rows = _printRows.Select(r => new JournalEntryPrinter.JePrintRow(
            r.EntryDate,
            r.JournalNumber ?? "",
            r.Reference     ?? "",
            r.TotalDebit,
            r.TotalCredit,
            r.LineCount)).ToList();

        JournalEntryPrinter.PrintDirect(rows, filter.FromDate, filter.ToDate);
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_printRows.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "No journal entries to email.", "Email",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            var filter   = GetFilters();
            var columns  = new[] { "Date", "Journal", "Reference", "Debit", "Credit", "Lines" };
            // Each row becomes an array of cells in the same order as columns. The date is
            // converted to local time and amounts use two decimals in the current culture.
            var rows = _printRows.Select(r => new[]
            {
                r.EntryDate.ToLocalTime().ToString("yyyy-MM-dd"),
                r.JournalNumber ?? "",
                r.Reference     ?? "",
                r.TotalDebit.ToString("N2"),
                r.TotalCredit.ToString("N2"),
                r.LineCount.ToString()
            }).ToList();

            // The period label is built when at least one date is set. If only From is set, the To
            // part formats as empty and the label ends in " to ".
            string? period = (filter.FromDate.HasValue || filter.ToDate.HasValue)
                ? $"{filter.FromDate:yyyy-MM-dd} to {filter.ToDate:yyyy-MM-dd}"
                : null;

            await AccountingReportEmailHelper.SendAsync(
                Window.GetWindow(this),
                "Journal Entries",
                "JournalEntries",
                period,
                columns,
                rows).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Only the exception message is shown here, unlike the load and open handlers, which
            // show the full exception.
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Email Journal Entries",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        var win = Window.GetWindow(this);
        // When the view is hosted in its own window, that window closes. Inside MainWindow it asks
        // the main window to show its welcome content. With no window, nothing happens.
        if (win is not null && win is not MainWindow)
            win.Close();
        else if (win is MainWindow main)
            main.ShowWelcomeFromChild();
    }

    /// <summary>
    /// Refresh and Apply both re-read the current filter controls through LoadAsync.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void ApplyFiltersButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void NewJournalEntryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Use a dedicated dialog so we can validate debit/credit lines
            // through CreateJournalEntryDialog before persisting.
            var owner = Window.GetWindow(this);
            var dlg = new CreateJournalEntryDialog { Owner = owner };
            // A null dialog result, such as closing the window, counts as cancelled.
            var accepted = dlg.ShowDialog().GetValueOrDefault(false);
            if (!accepted)
                return;

            // This handler stores nothing itself. The status is set once the dialog returns true,
            // then the list is reloaded.
            StatusTextBlock.Text = "Journal entry saved. Refreshing...";
            await LoadAsync(); // refresh list so the new entry shows up
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = "Error saving journal entry.";
            MessageBox.Show(ex.ToString(), "Journal Entry Save Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OpenSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty selection also fails this pattern match, so no query runs without a row.
            if (JournalEntriesGrid.SelectedItem is not JournalEntryRow row)
            {
                StatusTextBlock.Text = "Select a journal entry row first.";
                return;
            }

            StatusTextBlock.Text = "Loading selected journal entry...";

            // Throws if the entry was deleted after the list loaded. The catch below turns that
            // into a status message and a message box.
            var details = await QueryJournalEntryDetailsAsync(row.Id);

            var win = new JournalEntryDetailsWindow(details)
            {
                Owner = Window.GetWindow(this)
            };

            win.ShowDialog();

            StatusTextBlock.Text = "Ready.";
        }
        catch (Exception ex)
        {
            StatusTextBlock.Text = "Error opening selected journal entry.";
            MessageBox.Show(ex.ToString(), "Open Selected Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------
    // Load
    // ------------------------

    private JournalEntriesFilter GetFilters()
    {
        // Date drops any time part. Blank or whitespace search text becomes null, so that filter
        // is skipped.
        var from   = FromDatePicker.SelectedDate?.Date;
        var to     = ToDatePicker.SelectedDate?.Date;
        var search = NormalizeText(SearchTextBox.Text);
        return new JournalEntriesFilter(from, to, search);
    }

    private async Task LoadAsync()
    {
        try
        {
            // Buttons are disabled and the grid cleared before the await, so stale rows can't be
            // printed or emailed while the query runs.
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            StatusTextBlock.Text = "Loading journal entries...";
            JournalEntriesGrid.ItemsSource = null;

            var filter = GetFilters();

            var rows = await QueryJournalEntriesAsync(filter);

            JournalEntriesGrid.ItemsSource = rows;
            // The same list instance backs both the grid and print/email.
            _printRows = rows;
            BtnPrint.IsEnabled = rows.Count > 0;
            BtnEmail.IsEnabled = rows.Count > 0;
            StatusTextBlock.Text = rows.Count == 0
                ? "No journal entries found for the selected filters."
                : $"Loaded {rows.Count} journal entr(y/ies).";
        }
        catch (Exception ex)
        {
            BtnPrint.IsEnabled = false;
            BtnEmail.IsEnabled = false;
            StatusTextBlock.Text = "Error loading journal entries.";
            MessageBox.Show(ex.ToString(), "Journal Entries Load Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------
    // Persistence
    // ------------------------

    private static string ResolveConnectionString()
        => RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    // ------------------------
    // List query
    // ------------------------

    private static async Task<List<JournalEntryRow>> QueryJournalEntriesAsync(JournalEntriesFilter filter)
    {
        // Each query builds and disposes its own context, outside the DI container, with options
        // set up through UseBooks.
        var cs = ResolveConnectionString();

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs)
            .Options;

        await using var db = new RetailErpDbContext(options);

        var conn = db.Database.GetDbConnection();
        // The raw command below needs an open connection. It is opened only if it isn't open
        // already.
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync();

        // Wraps the term for a substring LIKE match, so "ab" becomes "%ab%". Any % or _ the user
        // types still acts as a wildcard.
        var search = string.IsNullOrWhiteSpace(filter.Search) ? null : "%" + filter.Search.Trim() + "%";

        // date() compares calendar days only, so the time part of EntryDateUtc is ignored and both
        // bounds are inclusive. The grouped subquery counts lines per entry, and LEFT JOIN with
        // IFNULL gives 0 for entries with no lines. Description is always NULL. Newest entries
        // come first.
        var sql = @"
SELECT
    je.Id,
    je.EntryDateUtc,
    je.JournalNumber,
    je.Reference,
    CAST(NULL AS TEXT) AS Description,
    je.TotalDebit,
    je.TotalCredit,
    IFNULL(lc.LineCount, 0) AS LineCount
FROM JournalEntries je
LEFT JOIN
(
    SELECT jel.JournalEntryId, COUNT(1) AS LineCount
    FROM JournalEntryLines jel
    GROUP BY jel.JournalEntryId
) lc ON lc.JournalEntryId = je.Id
WHERE
    (@FromDate IS NULL OR date(je.EntryDateUtc) >= date(@FromDate))
    AND (@ToDate   IS NULL OR date(je.EntryDateUtc) <= date(@ToDate))
    AND (@Search   IS NULL OR je.JournalNumber LIKE @Search OR je.Reference LIKE @Search)
ORDER BY je.EntryDateUtc DESC;";

        await using var cmd = conn.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = sql;

        // DBNull makes the matching "IS NULL OR" branch true, which turns that condition off.
        AddParam(cmd, "@FromDate", (object?)filter.FromDate ?? DBNull.Value);
        AddParam(cmd, "@ToDate",   (object?)filter.ToDate   ?? DBNull.Value);
        AddParam(cmd, "@Search",   (object?)search           ?? DBNull.Value);

        var result = new List<JournalEntryRow>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Ordinals follow the SELECT column order, so any change to the SELECT list must be
            // matched here. Null amounts and counts read as zero.
            result.Add(new JournalEntryRow(
                Id: reader.GetGuid(0),
                EntryDate: reader.GetDateTime(1),
                JournalNumber: reader.IsDBNull(2) ? null : reader.GetString(2),
                Reference: reader.IsDBNull(3) ? null : reader.GetString(3),
                Description: reader.IsDBNull(4) ? null : reader.GetString(4),
                TotalDebit: reader.IsDBNull(5) ? 0m : reader.GetDecimal(5),
                TotalCredit: reader.IsDBNull(6) ? 0m : reader.GetDecimal(6),
                LineCount: reader.IsDBNull(7) ? 0 : reader.GetInt32(7)
            ));
        }

        return result;
    }

    /// <summary>
    /// Works through IDbCommand, so it isn't tied to one ADO.NET provider.
    /// </summary>
    private static void AddParam(IDbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }

    // ------------------------
    // Details window query
    // ------------------------

    private static async Task<JournalEntryDetailsModel> QueryJournalEntryDetailsAsync(Guid journalEntryId)
    {
        // The header is read first and its reader is disposed when its block ends. The lines
        // command then runs on the same open connection.
        var cs = ResolveConnectionString();

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs)
            .Options;

        await using var db = new RetailErpDbContext(options);

        var conn = db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync();

        // Header
        DateTime entryDateUtc;
        string? journalNumber;
        string? reference;
        decimal totalDebit, totalCredit;

        await using (var headerCmd = conn.CreateCommand())
        {
            headerCmd.CommandText = @"
SELECT je.EntryDateUtc, je.JournalNumber, je.Reference, je.TotalDebit, je.TotalCredit
FROM JournalEntries je WHERE je.Id = @Id;";
            headerCmd.CommandType = CommandType.Text;

            var p = headerCmd.CreateParameter();
            p.ParameterName = "@Id";
            p.Value = journalEntryId;
            headerCmd.Parameters.Add(p);

            await using var r = await headerCmd.ExecuteReaderAsync();
            // A missing header row stops the method before any lines are read.
            if (!await r.ReadAsync())
                throw new InvalidOperationException("Selected journal entry no longer exists.");

            entryDateUtc  = r.GetDateTime(0);
            journalNumber = r.IsDBNull(1) ? null : r.GetString(1);
            reference     = r.IsDBNull(2) ? null : r.GetString(2);
            totalDebit    = r.IsDBNull(3) ? 0m : r.GetDecimal(3);
            totalCredit   = r.IsDBNull(4) ? 0m : r.GetDecimal(4);
        }

        // Lines
        var lines = new List<JournalEntryLineDetailsModel>();
        await using (var lineCmd = conn.CreateCommand())
        {
            // INNER JOIN leaves out lines whose account row doesn't exist, and lines are sorted by
            // account code. Memo is always NULL.
            lineCmd.CommandText = @"
SELECT a.Code, a.Name, CAST(NULL AS TEXT) AS Memo, jel.Debit, jel.Credit
FROM JournalEntryLines jel
INNER JOIN Accounts a ON a.Id = jel.AccountId
WHERE jel.JournalEntryId = @Id
ORDER BY a.Code ASC;";
            lineCmd.CommandType = CommandType.Text;

            var p = lineCmd.CreateParameter();
            p.ParameterName = "@Id";
            p.Value = journalEntryId;
            lineCmd.Parameters.Add(p);

            await using var r = await lineCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var code  = r.IsDBNull(0) ? "" : r.GetString(0);
                var name  = r.IsDBNull(1) ? "" : r.GetString(1);
                var memo  = r.IsDBNull(2) ? null : r.GetString(2);
                var debit = r.IsDBNull(3) ? 0m : r.GetDecimal(3);
                var credit= r.IsDBNull(4) ? 0m : r.GetDecimal(4);

                // For example, code "1000" and name "Cash" give "1000 - Cash". When both are
                // empty, " - " trims to "-".
                lines.Add(new JournalEntryLineDetailsModel(
                    AccountDisplay: (code + " - " + name).Trim(),
                    Memo: memo,
                    Debit: debit,
                    Credit: credit));
            }
        }

        // The header memo is always null. Only the lines from the second query carry account
        // detail.
        return new JournalEntryDetailsModel(
            Id: journalEntryId,
            EntryDateUtc: entryDateUtc,
            JournalNumber: journalNumber,
            Reference: reference,
            Memo: null,
            TotalDebit: totalDebit,
            TotalCredit: totalCredit,
            Lines: lines);
    }

    // ------------------------
    // Create journal entry
    // ------------------------

    private static async Task SaveJournalEntryAsync(CreateJournalEntryDialog dlg)
    {
        // Resolves the AddJournalEntry use case in its own scope, builds the DTO from the dialog
        // and runs it. Validation and use-case exceptions are passed on to the caller.
        using var scope = App.Services.CreateScope();
        var useCase = scope.ServiceProvider.GetRequiredService<AddJournalEntry>();
        var dto = BuildJournalEntryDtoFromDialog(dlg);
        await useCase.ExecuteAsync(dto);
    }

    /// <summary>
    /// Builds JournalEntryDto and JournalEntryLineDto by matching constructor parameter names
    /// to values taken from the dialog.
    /// </summary>
    private static JournalEntryDto BuildJournalEntryDtoFromDialog(CreateJournalEntryDialog dlg)
    {
        // Checks run in order: journal number, then at least one validated line, then totals.
        var journalNumber = dlg.JournalNumber;
        if (string.IsNullOrWhiteSpace(journalNumber))
            throw new InvalidOperationException("System failed to generate a Journal Number.");

        var lines = dlg.GetValidatedLines();
        if (lines.Count == 0)
            throw new InvalidOperationException("Journal entry must contain at least one line.");

        var (totalDebit, totalCredit) = dlg.GetTotals();

        // A blank reference falls back to the journal number.
        var reference =
            string.IsNullOrWhiteSpace(dlg.Reference)
                ? journalNumber!
                : dlg.Reference.Trim();

        // Map each line using a best-effort constructor based on name matching
        var lineDtos = new List<JournalEntryLineDto>();
        foreach (var l in lines)
        {
            // Parameter names are matched in lower case. Any name not listed returns null, which
            // makes CreateByBestConstructor use the parameter's default. A line's memo is taken
            // from its Description.
            var dto = (JournalEntryLineDto)CreateByBestConstructor(
                typeof(JournalEntryLineDto),
                name => name.ToLowerInvariant() switch
                {
                    "accountid"   => l.AccountId,
                    "debit"       => l.Debit,
                    "credit"      => l.Credit,
                    "memo"        => l.Description,
                    "targetkind"  => l.TargetKind,
                    "targetcode"  => l.TargetCode,
                    "targetname"  => l.TargetName,
                    _             => null
                });

            lineDtos.Add(dto);
        }

        // Construct the journal entry DTO
        var journal = (JournalEntryDto)CreateByBestConstructor(
            typeof(JournalEntryDto),
            name => name.ToLowerInvariant() switch
            {
                "id"            => Guid.NewGuid(),
                "entrydateutc"  => dlg.EntryDate,
                "entrydate"     => dlg.EntryDate,
                "date"          => dlg.EntryDate,
                "reference"     => reference,
                "memo"          => dlg.EntryDescription,
                "description"   => dlg.EntryDescription,
                "totaldebit"    => totalDebit,
                "totalcredit"   => totalCredit,
                "lines"         => lineDtos,
                "journalnumber" => journalNumber,
                "journalno"     => journalNumber,
                "number"        => journalNumber,
                _               => null
            });

        return journal;
    }

    /// <summary>
    /// Tries each public instance constructor in turn and returns the first one that builds without
    /// throwing. For each parameter, a null from the provider gives the declared default, or else
    /// the type default; any other value goes through Coerce. For example, ctor(Guid id, string
    /// reference, int n = 5) receives a new Guid, the reference and 5.
    /// </summary>
    private static object CreateByBestConstructor(Type type, Func<string, object?> valueProvider)
    {
        var ctors = type.GetConstructors(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
        if (ctors.Length == 0)
            throw new InvalidOperationException($"Type '{type.Name}' has no public constructors.");

        // Try the one with the most parameters first (usually primary ctor for records)
        Exception? lastEx = null;

        // Sorted by parameter count, largest first. OrderByDescending is stable, so constructors
        // with equal counts keep the order reflection returned.
        foreach (var ctor in ctors.OrderByDescending(c => c.GetParameters().Length))
        {
            try
            {
                var ps = ctor.GetParameters();
                var args = new object?[ps.Length];

                for (var i = 0; i < ps.Length; i++)
                {
                    var p = ps[i];
                    var provided = valueProvider(p.Name ?? string.Empty);

                    // If not provided, try default value or type default
                    if (provided is null)
                    {
                        if (p.HasDefaultValue)
                        {
                            args[i] = p.DefaultValue;
                            continue;
                        }

                        args[i] = GetDefault(p.ParameterType);
                        continue;
                    }

                    args[i] = Coerce(provided, p.ParameterType);
                }

                return ctor.Invoke(args);
            }
            catch (Exception ex)
            {
                // A coercion or invocation failure moves on to the next constructor. Only the last
                // exception is kept as the inner exception.
                lastEx = ex;
            }
        }

        throw new InvalidOperationException($"Failed to construct '{type.Name}' using available constructors.", lastEx);
    }

    /// <summary>
    /// Value types get a zeroed instance, such as 0m or Guid.Empty. Reference types get null.
    /// </summary>
    private static object? GetDefault(Type t)
        => t.IsValueType ? Activator.CreateInstance(t) : null;

    /// <summary>
    /// Checks run in a fixed order: null, already assignable, Nullable unwrap, string, read-only
    /// list, then Convert.ChangeType.
    /// </summary>
    private static object? Coerce(object value, Type targetType)
    {
        if (value is null)
            return GetDefault(targetType);

        if (targetType.IsInstanceOfType(value))
            return value;

        // Nullable<T>
        var underlying = Nullable.GetUnderlyingType(targetType);
        if (underlying is not null)
            return Coerce(value, underlying);

        // If targetType is string, use ToString
        if (targetType == typeof(string))
            return value.ToString();

        // If value is enumerable list and target is IReadOnlyList<T>, build list
        if (targetType.IsGenericType &&
            targetType.GetGenericTypeDefinition() == typeof(IReadOnlyList<>) &&
            value is IEnumerable enumerable &&
            value is not string)
        {
            // Needed when the element types differ. A List<JournalEntryLineDto> given for
            // IReadOnlyList<JournalEntryLineDto> has already returned as assignable, so it never
            // reaches this branch. Here each item is added as it is when it fits, coerced when it
            // doesn't, or replaced by the element default when null.
            var elemType = targetType.GetGenericArguments()[0];
            var listType = typeof(List<>).MakeGenericType(elemType);
            var list = (IList)Activator.CreateInstance(listType)!;

            foreach (var item in enumerable)
                list.Add(item is null ? GetDefault(elemType) : (elemType.IsInstanceOfType(item) ? item : Coerce(item, elemType)));

            return list;
        }

        // Fallback Convert.ChangeType for primitives
        return Convert.ChangeType(value, targetType);
    }

    /// <summary>
    /// Turns blank text into null and trims everything else, so "  x " becomes "x".
    /// </summary>
    private static string? NormalizeText(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ------------------------
    // Row/model types
    // ------------------------

    private sealed record JournalEntryRow(
        Guid Id,
        DateTime EntryDate,
        string? JournalNumber,
        string? Reference,
        string? Description,
        decimal TotalDebit,
        decimal TotalCredit,
        int LineCount);

    /// <summary>
    /// Dates carry no time part, and any null member means that filter is not applied.
    /// </summary>
    private sealed record JournalEntriesFilter(
        DateTime? FromDate,
        DateTime? ToDate,
        string? Search);
}
