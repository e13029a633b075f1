/*
 * Shows the chart of accounts in a grid as an indented tree and lets the user add an account
 * through a dialog. On load, on refresh and after a successful save, LoadAsync clears the grid,
 * reads all account rows with their parent's code and name through raw SQL on a new
 * RetailErpDbContext's connection, orders them depth-first with indentation, and binds the result.
 * Saving goes through CreateAccountUseCase, resolved from a fresh DI scope. A failure in either
 * path sets the status text and shows the full exception in a message box.
 */
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.UseCases.Accounting;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class AccountsView : UserControl
{
    public AccountsView()
    {
        InitializeComponent();
        // WPF can raise Loaded again when the control is re-added to the visual tree, and each
        // time the accounts are reloaded.
        Loaded += AccountsView_Loaded;
    }

    private async void AccountsView_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void NewAccount_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new CreateAccountDialog
            {
                Owner = Window.GetWindow(this)
            };

            var ok = dialog.ShowDialog();
            // ShowDialog returns a nullable bool, so both false and null count as cancel; a
            // missing Result also skips the save.
            if (ok != true || dialog.Result is null)
                return;

            StatusText.Text = "Saving account...";

            await CreateAccountAsync(dialog.Result);

            StatusText.Text = "Account saved. Refreshing...";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error saving account.";
            _ = MessageBox.Show(
                ex.ToString(),
                "Account Save Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            StatusText.Text = "Loading accounts...";
            // Clearing first means a failed query leaves an empty grid rather than stale rows.
            AccountsGrid.ItemsSource = null;

            var rows = await QueryAccountsAsync();
            var hierarchyRows = BuildHierarchyRows(rows);
            AccountsGrid.ItemsSource = hierarchyRows;

            StatusText.Text = $"Loaded {hierarchyRows.Count} account(s).";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error loading accounts.";
            _ = MessageBox.Show(
                ex.ToString(),
                "Accounts Load Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static string ResolveConnectionString()
    {
        return RetailErpConnectionStringResolver.Resolve(
            configuredConnectionString: null,
            baseDirectory: AppContext.BaseDirectory);
    }

    private static async Task<List<AccountRow>> QueryAccountsAsync()
    {
        var connectionString = ResolveConnectionString();

        var options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        await using var db = new RetailErpDbContext(options);

        var conn = db.Database.GetDbConnection();
        // GetDbConnection hands back the context's connection without opening it, so it is opened
        // here before the command runs.
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps accounts with no parent; their concatenation is NULL, which IFNULL
        // turns into an empty string.
        cmd.CommandText = @"
SELECT
    a.Id,
    a.Code,
    a.Name,
    a.ParentAccountId,
    IFNULL(p.Code || ' - ' || p.Name, '') AS ParentDisplay,
    a.AllowPosting,
    a.IsActive,
    a.CreatedUtc
FROM Accounts a
LEFT JOIN Accounts p
    ON p.Id = a.ParentAccountId
ORDER BY a.Code ASC;
";

        cmd.CommandType = CommandType.Text;

        var result = new List<AccountRow>();

        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var id = reader.GetGuid(0);
            var code = reader.GetString(1);
            var name = reader.GetString(2);

            // Ordinals follow the SELECT column order, so reordering the query means changing
            // these indexes too.
            Guid? parentId = reader.IsDBNull(3) ? null : reader.GetGuid(3);
            var parentDisplay = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);

            var allowPosting = reader.GetBoolean(5);
            var isActive = reader.GetBoolean(6);
            var createdUtc = reader.GetDateTime(7);

            result.Add(new AccountRow(
                Id: id,
                Code: code,
                Name: name,
                ParentAccountId: parentId,
                ParentDisplay: parentDisplay,
                AllowPosting: allowPosting,
                IsActive: isActive,
                CreatedUtc: createdUtc));
        }

        return result;
    }

    private static List<AccountRow> BuildHierarchyRows(IReadOnlyList<AccountRow> rows)
    {
        // Child lists are sorted case-insensitively by code. An account whose parent id matches no
        // loaded row is neither a root nor reachable from one, so it is left out of the grid.
        var byParent = rows
            .Where(x => x.ParentAccountId.HasValue)
            .GroupBy(x => x.ParentAccountId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(x => x.Code, StringComparer.OrdinalIgnoreCase).ToList());

        var roots = rows
            .Where(x => !x.ParentAccountId.HasValue)
            .OrderBy(x => x.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var result = new List<AccountRow>();
        // Each root starts with an empty path set.
        foreach (var root in roots)
            AddHierarchyRow(root, 0, byParent, result, new HashSet<Guid>());

        return result;
    }

    private static void AddHierarchyRow(
        AccountRow row,
        int level,
        IReadOnlyDictionary<Guid, List<AccountRow>> childrenByParent,
        IList<AccountRow> result,
        ISet<Guid> visited)
    {
        // visited holds only the ids on the current path, so a parent cycle such as A→B→A stops
        // when A comes up again instead of recursing forever.
        if (!visited.Add(row.Id)) return;

        // Six spaces per level: level 1 gives 6 spaces and "└─ ", level 2 gives 12 spaces and "├─
        // ", for example "            ├─ 1110 Petty Cash".
        var indent = level <= 0 ? string.Empty : new string(' ', level * 6);
        var prefix = level switch
        {
            0 => string.Empty,
            1 => "└─ ",
            _ => "├─ "
        };

        // The with expression copies the row and sets only the display fields.
        result.Add(row with
        {
            Level = level,
            HierarchyDisplay = $"{indent}{prefix}{row.Code} {row.Name}"
        });

        if (childrenByParent.TryGetValue(row.Id, out var children))
        {
            foreach (var child in children)
                AddHierarchyRow(child, level + 1, childrenByParent, result, visited);
        }

        // Removing the id after its children are done keeps the set limited to the current path.
        visited.Remove(row.Id);
    }

    private static async Task CreateAccountAsync(RetailERP.Application.Dtos.Accounting.CreateAccountDto dto)
    {
        // The scope, and any scoped services the use case depends on, is disposed once this save
        // completes.
        using var scope = App.Services.CreateScope();
        var useCase = scope.ServiceProvider.GetRequiredService<CreateAccountUseCase>();
        // ConfigureAwait(false) only affects this method's own continuation, which has nothing
        // left to do; the caller's await still resumes on the UI thread.
        _ = await useCase.ExecuteAsync(dto).ConfigureAwait(false);
    }

    private sealed record AccountRow(
        Guid Id,
        string Code,
        string Name,
        Guid? ParentAccountId,
        string ParentDisplay,
        bool AllowPosting,
        bool IsActive,
        DateTime CreatedUtc)
    {
        /// <summary>
        /// Not part of the positional constructor: rows from the query keep the empty default until
        /// AddHierarchyRow sets it along with Level.
        /// </summary>
        public string HierarchyDisplay { get; init; } = string.Empty;
        public int Level { get; init; }
    }
}
