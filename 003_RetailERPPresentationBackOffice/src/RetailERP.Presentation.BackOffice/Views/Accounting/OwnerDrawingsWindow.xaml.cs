/*
 * A WPF window that shows and maintains monthly owner-drawing profiles for the earliest-created
 * company, and can print them, email them or open a pre-described journal entry for the month.
 * Every write opens its own context through OpenDb, saves, then calls LoadAsync, which rebuilds
 * the grid-bound _profiles collection from the database. LoadAsync runs when the window loads;
 * when it finds no profiles it calls SeedDefaultProfilesAsync, which inserts two defaults and
 * calls LoadAsync again. The company id captured by LoadAsync is reused by the add and seed paths,
 * so those writes rely on a load having run first.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class OwnerDrawingsWindow : Window
{
    /// <summary>
    /// Bound once to the grid in the constructor and then cleared and refilled in place, so the
    /// binding never has to be reset.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ProfileRow> _profiles = new();
    /// <summary>
    /// Stays Guid.Empty when no company row exists, and that value is then used both to filter
    /// profiles and to stamp new ones.
    /// </summary>
    private Guid _companyId = Guid.Empty;

    public OwnerDrawingsWindow()
    {
        InitializeComponent();
        ProfilesGrid.ItemsSource = _profiles;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await using (var db = OpenDb())
            {
                // The oldest CompanySettings row by CreatedUtc is treated as the company whose
                // profiles are shown.
                var company = await db.CompanySettings
                    .AsNoTracking()
                    .OrderBy(x => x.CreatedUtc)
                    .FirstOrDefaultAsync();
                _companyId = company?.Id ?? Guid.Empty;

                var entities = await db.OwnerDrawingsProfiles
                    .AsNoTracking()
                    .Where(p => p.CompanyId == _companyId)
                    .OrderBy(p => p.SortOrder)
                    .ThenBy(p => p.OwnerLabel)
                    .ToListAsync();

                // Clearing first keeps repeated reloads after each save from duplicating rows.
                _profiles.Clear();
                foreach (var e in entities)
                    _profiles.Add(new ProfileRow
                    {
                        Id = e.Id,
                        OwnerLabel = e.OwnerLabel,
                        MonthlyAmount = e.MonthlyAmount,
                        DebitAccountCode = e.DebitAccountCode,
                        CreditAccountCode = e.CreditAccountCode,
                        IsActive = e.IsActive,
                    });
            }

            // On a successful seed the nested LoadAsync sets a "loaded" message, which this branch
            // then replaces. If seeding stops because the accounts are missing, the count stays
            // zero and the seed's status message remains.
            if (_profiles.Count == 0)
            {
                await SeedDefaultProfilesAsync();
                if (_profiles.Count > 0)
                    StatusText.Text = "Default drawing profiles created. Update the director names to match your company.";
            }
            else
            {
                StatusText.Text = $"{_profiles.Count} profile(s) loaded.";
            }

            // Print and Email are only enabled when rows exist; their handlers still check the
            // count themselves.
            BtnPrint.IsEnabled = _profiles.Count > 0;
            BtnEmail.IsEnabled = _profiles.Count > 0;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_profiles.Count == 0)
        {
            MessageBox.Show(this, "No profiles to print.", "Print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Inactive profiles are printed as well, carrying their IsActive flag.
        OwnerDrawingsPrinter.PrintDirect(_profiles.Select(p =>
            new OwnerDrawingsPrinter.DrawingProfile(
                p.OwnerLabel, p.MonthlyAmount, p.DebitAccountCode, p.CreditAccountCode, p.IsActive)).ToList());
    }

    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (_profiles.Count == 0)
        {
            MessageBox.Show(this, "No profiles to email.", "Email", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Column order here must match the cell order built for each row below.
            var headers = new[] { "Owner", "Monthly Amount", "Debit Account", "Credit Account", "Active" };
            var rows = _profiles.Select(p => new[]
            {
                p.OwnerLabel,
                p.MonthlyAmount.ToString("N2"),
                p.DebitAccountCode,
                p.CreditAccountCode,
                p.IsActive ? "Yes" : "No",
            }).ToList();

            await AccountingReportEmailHelper.SendAsync(
                this, "Owner Drawings Profiles", "OwnerDrawings", null, headers, rows, null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Email Owner Drawings", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OwnerDrawingsProfileDialog { Owner = this };
        // ShowDialog returns a nullable bool, so both false and null count as cancel.
        if (dlg.ShowDialog() != true) return;

        try
        {
            await using (var db = OpenDb())
            {
                // SortOrder is set to the current row count, which appends the new profile after
                // existing ones; with two rows loaded it gets 2.
                db.OwnerDrawingsProfiles.Add(new OwnerDrawingsProfileEntity
                {
                    Id                = Guid.NewGuid(),
                    CompanyId         = _companyId,
                    OwnerLabel        = dlg.OwnerLabel,
                    MonthlyAmount     = dlg.MonthlyAmount,
                    DebitAccountCode  = dlg.DebitAccountCode,
                    CreditAccountCode = dlg.CreditAccountCode,
                    IsActive          = true,
                    SortOrder         = _profiles.Count,
                    CreatedUtc        = DateTime.UtcNow,
                    UpdatedUtc        = DateTime.UtcNow,
                });
                await db.SaveChangesAsync();
            }
            // The grid is reloaded from the database rather than adding the row locally, so it
            // shows exactly what was saved.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnEdit_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGrid.SelectedItem is not ProfileRow selected)
        {
            MessageBox.Show(this, "Select a profile to edit.", "Edit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only the four editable fields are passed to the dialog; the active flag is changed only
        // through Deactivate.
        var dlg = new OwnerDrawingsProfileDialog
        {
            Owner             = this,
            OwnerLabel        = selected.OwnerLabel,
            MonthlyAmount     = selected.MonthlyAmount,
            DebitAccountCode  = selected.DebitAccountCode,
            CreditAccountCode = selected.CreditAccountCode,
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            await using (var db = OpenDb())
            {
                // Loaded with tracking, so the property changes below are written by
                // SaveChangesAsync.
                var entity = await db.OwnerDrawingsProfiles.FirstOrDefaultAsync(p => p.Id == selected.Id);
                // If the row no longer exists, the handler returns without saving or reloading.
                if (entity == null) return;

                entity.OwnerLabel        = dlg.OwnerLabel;
                entity.MonthlyAmount     = dlg.MonthlyAmount;
                entity.DebitAccountCode  = dlg.DebitAccountCode;
                entity.CreditAccountCode = dlg.CreditAccountCode;
                entity.UpdatedUtc        = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
    {
        if (ProfilesGrid.SelectedItem is not ProfileRow selected)
        {
            MessageBox.Show(this, "Select a profile to deactivate.", "Deactivate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(this,
            $"Deactivate drawings profile for '{selected.OwnerLabel}'?",
            "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await using (var db = OpenDb())
            {
                var entity = await db.OwnerDrawingsProfiles.FirstOrDefaultAsync(p => p.Id == selected.Id);
                if (entity == null) return;
                // The flag is flipped rather than set to false, so running this on an inactive
                // profile makes it active again.
                entity.IsActive   = !entity.IsActive;
                entity.UpdatedUtc = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPostMonth_Click(object sender, RoutedEventArgs e)
    {
        // Only active profiles take part in the posting preview and total.
        var activeProfiles = _profiles.Where(p => p.IsActive).ToList();
        if (activeProfiles.Count == 0)
        {
            MessageBox.Show(this, "No active drawing profiles. Add at least one profile first.", "Post Drawings", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Example: active amounts of 5000 and 3000 give a total of 8000, shown as "R 8,000.00" in
        // a culture using comma grouping.
        var total       = activeProfiles.Sum(p => p.MonthlyAmount);
        // The invariant culture gives an English month name and four-digit year whatever the
        // user's regional settings.
        var monthLabel  = DateTime.Today.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);

        var lines = activeProfiles.Select(p =>
            $"  {p.OwnerLabel}: Dr {p.DebitAccountCode} / Cr {p.CreditAccountCode} — R {p.MonthlyAmount:N2}");
        var preview = string.Join(Environment.NewLine, lines);

        var confirm = MessageBox.Show(this,
            $"Open journal entry pre-filled for {monthLabel} drawings?{Environment.NewLine}{Environment.NewLine}{preview}" +
            $"{Environment.NewLine}{Environment.NewLine}Total: R {total:N2}",
            "Post Drawings — Review", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        // Only the description text is pre-filled; the accounts and amounts from the preview are
        // not passed to the dialog.
        var dlg = new CreateJournalEntryDialog
        {
            Owner = this,
            DescriptionTextBox = { Text = $"Owner drawings — {monthLabel}" },
        };
        dlg.ShowDialog();

        // The dialog's result is ignored, so this message appears whether the entry was saved or
        // cancelled.
        StatusText.Text = "Journal dialog closed. Check Journal Entries to confirm posting.";
    }

    private async Task SeedDefaultProfilesAsync()
    {
        try
        {
            await using (var db = OpenDb())
            {
                // Both director account codes must exist before defaults are created; the 1110
                // credit account used below is not checked.
                var hasAccounts = await db.Accounts.AsNoTracking()
                    .AnyAsync(a => a.Code == "3310");
                var has3320     = await db.Accounts.AsNoTracking()
                    .AnyAsync(a => a.Code == "3320");

                if (!hasAccounts || !has3320)
                {
                    StatusText.Text = "Director Loan accounts (3310 / 3320) not found. Run Setup → Company Setup.";
                    return;
                }

                // Defaults start at zero amounts and placeholder labels, for the user to edit.
                db.OwnerDrawingsProfiles.Add(new OwnerDrawingsProfileEntity
                {
                    Id = Guid.NewGuid(), CompanyId = _companyId,
                    OwnerLabel = "Director 1", MonthlyAmount = 0,
                    DebitAccountCode = "3310", CreditAccountCode = "1110",
                    IsActive = true, SortOrder = 0, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
                });
                db.OwnerDrawingsProfiles.Add(new OwnerDrawingsProfileEntity
                {
                    Id = Guid.NewGuid(), CompanyId = _companyId,
                    OwnerLabel = "Director 2", MonthlyAmount = 0,
                    DebitAccountCode = "3320", CreditAccountCode = "1110",
                    IsActive = true, SortOrder = 1, CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
                });
                await db.SaveChangesAsync();
            }
            // This reload runs nested inside the LoadAsync that triggered seeding.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Seed failures are reported only in the status text, without a message box.
            StatusText.Text = $"Could not seed default profiles: {ex.Message}";
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Each call resolves the connection string again and returns a new context that the caller
    /// disposes through await using.
    /// </summary>
    private static RetailErpDbContext OpenDb()
    {
        var cs = RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);
        return new RetailErpDbContext(
            new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(cs).Options);
    }

    /// <summary>
    /// Init-only snapshot of one profile for display; changes go through the database and a reload,
    /// never by mutating a row.
    /// </summary>
    private sealed class ProfileRow
    {
        public Guid    Id                { get; init; }
        public string  OwnerLabel        { get; init; } = string.Empty;
        public decimal MonthlyAmount     { get; init; }
        public string  DebitAccountCode  { get; init; } = string.Empty;
        public string  CreditAccountCode { get; init; } = string.Empty;
        public bool    IsActive          { get; init; }
        /// <summary>
        /// Yes/No text form of IsActive, matching the wording used in the emailed report.
        /// </summary>
        public string  IsActiveDisplay   => IsActive ? "Yes" : "No";
    }
}
