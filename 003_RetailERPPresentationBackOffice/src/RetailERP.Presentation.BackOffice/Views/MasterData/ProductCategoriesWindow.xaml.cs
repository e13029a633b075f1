/*
 * Lists the active company's product categories, lets the user add one, switch a category between
 * active and dormant, and pick an active one by double-clicking it. Each database step resolves
 * the connection string, builds a short-lived `RetailErpDbContext` and opens its underlying
 * connection. It then runs parameterised SQL directly on that connection, and the context and
 * commands are disposed at the end of the method. After an add or a toggle the grid reloads from
 * the database instead of being patched in memory. A pick sets `SelectedCategoryName` and a true
 * dialog result, while any other way of closing records false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Persistence;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

public partial class ProductCategoriesWindow : Window
{
    /// <summary>
    /// Set only when an active row is double-clicked; it stays null after a cancel or close.
    /// </summary>
    public string? SelectedCategoryName { get; private set; }

    public ProductCategoriesWindow()
    {
        InitializeComponent();

        // Loading waits for `Loaded` so the async query runs after the window exists.
        Loaded += ProductCategoriesWindow_Loaded;
        Closing += ProductCategoriesWindow_Closing;
        GridCategories.MouseDoubleClick += GridCategories_MouseDoubleClick;

        // Upper-only input
        TxtNewCategory.TextChanged += (_, __) =>
        {
            var t = TxtNewCategory.Text ?? string.Empty;
            var u = t.ToUpperInvariant();
            // The equality check ends the loop: assigning the upper-cased text fires `TextChanged`
            // again, but the text now matches and nothing happens.
            if (!string.Equals(t, u, StringComparison.Ordinal))
            {
                // Replacing `Text` moves the caret, so its old position is restored and clamped to
                // the new length.
                var caret = TxtNewCategory.CaretIndex;
                TxtNewCategory.Text = u;
                TxtNewCategory.CaretIndex = caret <= u.Length ? caret : u.Length;
            }
        };
    }

    /// <summary>
    /// Closing by the title bar or the Close button leaves `DialogResult` unset, so false is
    /// recorded here for the caller. A value already set by a selection is kept.
    /// </summary>
    private void ProductCategoriesWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (DialogResult.HasValue)
            return;

        // Setting `DialogResult` throws when the window was not opened with `ShowDialog`; that
        // exception is ignored.
        try { DialogResult = false; } catch { }
    }

    private async void ProductCategoriesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // `LoadAsync` catches its own exceptions, so nothing escapes this async void handler.
        await LoadAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Normalising runs before the check, for example "  snacks " becomes "SNACKS" and
            // whitespace-only input becomes null.
            var name = NormalizeCategoryName(TxtNewCategory.Text);
            if (string.IsNullOrWhiteSpace(name))
            {
                StatusText.Text = "Category name is required.";
                TxtNewCategory.Focus();
                return;
            }

            StatusText.Text = "Adding category...";
            // A duplicate name throws here and ends up in the catch below, which shows the
            // exception text.
            await InsertCategoryAsync(name);

            TxtNewCategory.Text = string.Empty;
            StatusText.Text = "Category added.";

            await LoadAsync();
            TxtNewCategory.Focus();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error adding category.";
            MessageBox.Show(ex.ToString(), "Category Add Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void ToggleActive_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not Button btn)
                return;

            // Row buttons carry their grid row as `DataContext`; anything else is ignored.
            if (btn.DataContext is not CategoryRow row)
                return;

            StatusText.Text = "Updating category...";
            // Sends the opposite of the state shown at the last load, not a fresh read from the
            // database.
            await SetActiveAsync(row.Id, !row.IsActive);

            StatusText.Text = "Updated.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error updating category.";
            MessageBox.Show(ex.ToString(), "Category Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void GridCategories_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Works from the selected row, so a double-click on empty grid space does nothing.
            if (GridCategories.SelectedItem is not CategoryRow row)
                return;

            // Dormant categories cannot be picked; the window stays open with a hint.
            if (!row.IsActive)
            {
                StatusText.Text = "Category is dormant. Activate it before using it.";
                return;
            }

            SelectedCategoryName = row.Name;

            // Same guarded assignment as in the closing handler, and `Close` still ends a window
            // shown without `ShowDialog`.
            try { DialogResult = true; } catch { }
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Category Select Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            StatusText.Text = "Loading categories...";
            // Clearing first leaves the grid empty while the query runs and if it fails.
            GridCategories.ItemsSource = null;

            var rows = await QueryCategoriesAsync();
            GridCategories.ItemsSource = rows;

            // Singular and plural are chosen by count, for example 1 gives "Loaded 1 category."
            // and 3 gives "Loaded 3 categories."
            StatusText.Text = $"Loaded {rows.Count} categor{(rows.Count == 1 ? "y" : "ies")}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error loading categories.";
            MessageBox.Show(ex.ToString(), "Categories Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string ResolveConnectionString()
    {
        var config = RetailERP.Presentation.BackOffice.Services.BackOfficeConnection.Resolve(null);
        return config;
    }

    private static string? NormalizeCategoryName(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        return input.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// `ActionLabel` supplies the row button's caption, which names the action the toggle will
    /// perform.
    /// </summary>
    private sealed record CategoryRow(Guid Id, string Name, bool IsActive, DateTime CreatedUtc)
    {
        public string ActionLabel => IsActive ? "Deactivate" : "Activate";
    }

    private static async Task<List<CategoryRow>> QueryCategoriesAsync()
    {
        var cs = ResolveConnectionString();

        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs);

        await using var db = new RetailErpDbContext(optionsBuilder.Options);

        // Commands run directly on the context's connection, so it is opened here unless already
        // open.
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT Id, Name, IsActive, CreatedUtc
FROM ProductCategories
WHERE CompanyId = @CompanyId
ORDER BY Name ASC;
";
        cmd.CommandType = System.Data.CommandType.Text;
        // Only rows of `CompanySession.ActiveCompanyId` are listed.
        var pCompany = cmd.CreateParameter(); pCompany.ParameterName = "@CompanyId"; pCompany.Value = RetailERP.Application.Companies.CompanySession.ActiveCompanyId; cmd.Parameters.Add(pCompany);

        var result = new List<CategoryRow>();
        await using var reader = await cmd.ExecuteReaderAsync();

        while (await reader.ReadAsync())
        {
            // Ordinals match the SELECT column order, so changing the query requires changing
            // these reads.
            var id = reader.GetGuid(0);
            var name = reader.GetString(1);
            var isActive = reader.GetBoolean(2);
            var createdUtc = reader.GetDateTime(3);

            result.Add(new CategoryRow(id, name, isActive, createdUtc));
        }

        return result;
    }

    private static async Task InsertCategoryAsync(string name)
    {
        var cs = ResolveConnectionString();

        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs);

        await using var db = new RetailErpDbContext(optionsBuilder.Options);

        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync();

        // block duplicates client-side (so you get a clean message)
        await using (var check = conn.CreateCommand())
        {
            // `COLLATE NOCASE` makes the match case-insensitive within the company, so rows stored
            // in another case also count as duplicates.
            check.CommandText = @"
SELECT COUNT(1)
FROM ProductCategories
WHERE Name = @Name COLLATE NOCASE AND CompanyId = @CompanyId;
";
            var p = check.CreateParameter();
            p.ParameterName = "@Name";
            p.Value = name;
            check.Parameters.Add(p);
            var pc = check.CreateParameter();
            pc.ParameterName = "@CompanyId";
            pc.Value = RetailERP.Application.Companies.CompanySession.ActiveCompanyId;
            check.Parameters.Add(pc);

            // Converts the scalar count to an int; any match stops the insert with the message
            // shown to the user.
            var count = Convert.ToInt32(await check.ExecuteScalarAsync(), System.Globalization.CultureInfo.InvariantCulture);
            if (count > 0)
                throw new InvalidOperationException("Category already exists.");
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO ProductCategories (Id, CompanyId, Name, IsActive, CreatedUtc, UpdatedUtc)
VALUES (@Id, @CompanyId, @Name, 1, @CreatedUtc, NULL);
";
        cmd.CommandType = System.Data.CommandType.Text;

        // The id is generated in code, not by the database.
        var pId = cmd.CreateParameter(); pId.ParameterName = "@Id"; pId.Value = Guid.NewGuid(); cmd.Parameters.Add(pId);
        var pCompany = cmd.CreateParameter(); pCompany.ParameterName = "@CompanyId"; pCompany.Value = RetailERP.Application.Companies.CompanySession.ActiveCompanyId; cmd.Parameters.Add(pCompany);
        var pName = cmd.CreateParameter(); pName.ParameterName = "@Name"; pName.Value = name; cmd.Parameters.Add(pName);
        var pCreated = cmd.CreateParameter(); pCreated.ParameterName = "@CreatedUtc"; pCreated.Value = DateTime.UtcNow; cmd.Parameters.Add(pCreated);

        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task SetActiveAsync(Guid id, bool isActive)
    {
        var cs = ResolveConnectionString();

        var optionsBuilder = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(cs);

        await using var db = new RetailErpDbContext(optionsBuilder.Options);

        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open)
            await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // The update is keyed by Id alone, without a company filter.
        cmd.CommandText = @"
UPDATE ProductCategories
SET IsActive = @IsActive,
    UpdatedUtc = @UpdatedUtc
WHERE Id = @Id;
";
        cmd.CommandType = System.Data.CommandType.Text;

        var pId = cmd.CreateParameter(); pId.ParameterName = "@Id"; pId.Value = id; cmd.Parameters.Add(pId);
        // The flag is written as 1 or 0, the same form the insert uses for active.
        var pActive = cmd.CreateParameter(); pActive.ParameterName = "@IsActive"; pActive.Value = isActive ? 1 : 0; cmd.Parameters.Add(pActive);
        // Each toggle stamps the current UTC time as the update time.
        var pUp = cmd.CreateParameter(); pUp.ParameterName = "@UpdatedUtc"; pUp.Value = DateTime.UtcNow; cmd.Parameters.Add(pUp);

        await cmd.ExecuteNonQueryAsync();
    }
}
