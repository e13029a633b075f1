/*
 * Lets a user with system setup access back up the company databases to a chosen folder, or
 * restore a saved backup set over the live databases. On load the window checks that permission
 * and closes if it fails; otherwise it lists the companies a backup would include. Choosing a
 * restore folder reads that set's manifest and shows its contents before anything is overwritten.
 * Backup and restore both run through RunBusyAsync, which owns the cancellation source and the
 * _busy flag and keeps the action buttons disabled until the work ends.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Companies;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Backup;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Setup;

public partial class DatabaseBackupRestoreWindow : Window
{
    /// <summary>
    /// Exists only while RunBusyAsync is running; its token is passed to the backup or restore
    /// service, then it is disposed and set back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True for the whole of RunBusyAsync; both action handlers return at once while it is set, so
    /// a second click cannot start an overlapping backup or restore.
    /// </summary>
    private bool _busy;

    public DatabaseBackupRestoreWindow()
    {
        InitializeComponent();
        Loaded += DatabaseBackupRestoreWindow_Loaded;
    }

    private async void DatabaseBackupRestoreWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs before any company data is read; on failure the warning has already been shown and
        // the window closes without listing anything.
        if (!EnsureMasterPermission())
        {
            Close();
            return;
        }

        await RefreshCompanyListAsync().ConfigureAwait(true);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnBrowseBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select USB drive or folder for the backup",
        };

        // ShowDialog returns bool?, so only an explicit true updates the path; cancelling keeps
        // whatever was there before.
        if (dialog.ShowDialog(this) == true)
            TxtBackupFolder.Text = dialog.FolderName;
    }

    private async void BtnBrowseRestore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Select a RetailERP_Backup_… folder",
        };

        if (dialog.ShowDialog(this) != true)
            return;

        TxtRestoreFolder.Text = dialog.FolderName;
        // The manifest is read as soon as a folder is picked, so the user sees what the set
        // contains before typing the confirmation.
        await LoadRestoreDetailsAsync(dialog.FolderName).ConfigureAwait(true);
    }

    private async void BtnBackup_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        // Null becomes empty and the text is trimmed, so a path of only spaces counts as no
        // choice.
        var dest = (TxtBackupFolder.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(dest))
        {
            MessageBox.Show(this, "Choose a USB drive or folder for the backup.", "Database Backup",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this,
                "Backup all company databases to:\n\n" + dest + "\n\nContinue?",
                "Database Backup",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Companies are loaded again inside the busy block, so the backup uses the catalog as it
        // is now rather than the list shown on load.
        await RunBusyAsync(async ct =>
        {
            var companies = await CompanyCatalog.LoadAsync(
                LicenceFeatureService.MaxCompanies).ConfigureAwait(true);

            // Progress<T> is created here on the UI thread, so service messages are posted back to
            // that thread before they update TxtStatus.
            var progress = new Progress<string>(msg => TxtStatus.Text = msg);
            // The service returns a folder path, and that path, not the chosen destination, is
            // what gets reported to the user.
            var backupRoot = await SqlDatabaseBackupService.BackupAsync(
                companies,
                dest,
                progress,
                ct).ConfigureAwait(true);

            TxtStatus.Text = "Backup saved to: " + backupRoot;
            MessageBox.Show(this,
                "Backup completed.\n\nKeep this folder safe on the USB or external drive:\n" + backupRoot,
                "Database Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }, failureTitle: "Backup failed.").ConfigureAwait(true);
    }

    private async void BtnRestore_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        var folder = (TxtRestoreFolder.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(folder))
        {
            MessageBox.Show(this, "Choose a Silica Accounts Lite backup folder to restore.", "Database Restore",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Ordinal match after trimming: only the exact upper-case word RESTORE passes, so
        // "restore" or "RESTORE!" is rejected.
        if (!string.Equals((TxtRestoreConfirm.Text ?? string.Empty).Trim(), "RESTORE", StringComparison.Ordinal))
        {
            MessageBox.Show(this,
                "Type RESTORE in the confirm box to continue. This overwrites current data.",
                "Database Restore",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // A second gate after the typed confirmation; answering No leaves the databases untouched.
        if (MessageBox.Show(this,
                "This will overwrite the live company databases with the selected backup.\n\n"
                + "Close POS and other Back Office sessions first.\n\nContinue?",
                "Database Restore",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunBusyAsync(async ct =>
        {
            var progress = new Progress<string>(msg => TxtStatus.Text = msg);
            await SqlDatabaseBackupService.RestoreAsync(folder, progress, ct).ConfigureAwait(true);

            // Success only updates text and shows a message; the window stays open and the user is
            // told to restart.
            TxtStatus.Text = "Restore completed. Restart Back Office.";
            MessageBox.Show(this,
                "Restore completed.\n\nClose and restart Back Office before continuing work.",
                "Database Restore",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }, failureTitle: "Restore failed.").ConfigureAwait(true);
    }

    /// <summary>
    /// Fills the backup preview; any failure is written into the preview text instead of a message
    /// box.
    /// </summary>
    private async Task RefreshCompanyListAsync()
    {
        try
        {
            var companies = await CompanyCatalog.LoadAsync(LicenceFeatureService.MaxCompanies).ConfigureAwait(true);
            if (companies.Count == 0)
            {
                TxtBackupCompanies.Text = "No company databases found.";
                return;
            }

            var lines = new System.Text.StringBuilder();
            lines.AppendLine("Databases that will be backed up:");
            // Each entry reads like "  • Shop A  →  SHOPA_DB (primary)"; non-primary entries
            // append an empty string so AppendLine still ends the line.
            foreach (var co in companies)
                lines.Append("  • ").Append(co.DisplayName).Append("  →  ").Append(co.DatabaseName)
                     .AppendLine(co.IsPrimary ? " (primary)" : string.Empty);

            // TrimEnd drops the trailing newline left by the last AppendLine.
            TxtBackupCompanies.Text = lines.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            TxtBackupCompanies.Text = "Could not load company list: " + ex.Message;
        }
    }

    private async Task LoadRestoreDetailsAsync(string folder)
    {
        try
        {
            var manifest = await SqlDatabaseBackupService.ReadManifestAsync(folder).ConfigureAwait(true);
            var lines = new System.Text.StringBuilder();
            lines.Append("Backup created (UTC): ")
                 .AppendLine(manifest.CreatedUtc.ToString("yyyy-MM-dd HH:mm",
                     System.Globalization.CultureInfo.InvariantCulture));

            if (!string.IsNullOrWhiteSpace(manifest.MachineName))
                lines.Append("Machine: ").AppendLine(manifest.MachineName);

            lines.AppendLine("Databases in this set:");
            // OrderByDescending on a bool puts primary databases first (true before false), then
            // sorts by database name.
            foreach (var db in manifest.Databases.OrderByDescending(d => d.IsPrimary).ThenBy(d => d.DatabaseName))
            {
                lines.Append("  • ").Append(db.DisplayName).Append("  →  ").Append(db.DatabaseName)
                     .Append(" (").Append(db.FileName).AppendLine(")");
            }

            TxtRestoreDetails.Text = lines.ToString().TrimEnd();
            TxtStatus.Text = "Backup set loaded.";
        }
        catch (Exception ex)
        {
            // Clearing the details means an invalid folder leaves no listing from an earlier set,
            // though the folder textbox keeps the invalid path.
            TxtRestoreDetails.Text = string.Empty;
            TxtStatus.Text = "Invalid backup set: " + ex.Message;
            MessageBox.Show(this, ex.Message, "Database Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Sets the busy state, hands the work a fresh token, and reports any exception both in the
    /// status bar prefixed by failureTitle and in a warning box. The finally block re-enables the
    /// controls whether the work succeeded or failed.
    /// </summary>
    private async Task RunBusyAsync(Func<CancellationToken, Task> work, string failureTitle)
    {
        _busy = true;
        _cts = new CancellationTokenSource();
        SetBusy(true);

        try
        {
            await work(_cts.Token).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = failureTitle + " " + ex.Message;
            MessageBox.Show(this, ex.Message, "Database Backup / Restore", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            _busy = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only the two action buttons and the confirm box are toggled; the browse and close buttons
    /// stay enabled during an operation.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BtnBackup.IsEnabled = !busy;
        BtnRestore.IsEnabled = !busy;
        TxtRestoreConfirm.IsEnabled = !busy;
    }

    /// <summary>
    /// Any exception from the service lookup, the session or the evaluator is swallowed and treated
    /// as denied, so the warning is shown and false is returned.
    /// </summary>
    private bool EnsureMasterPermission()
    {
        try
        {
            var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
            var user = CurrentUserSession.Current;
            if (evaluator.Can(user, "core.system_setup_access"))
                return true;
        }
        catch
        {
        }

        MessageBox.Show(this,
            "Only the master user (system setup access) can back up or restore the database.",
            "Database Backup / Restore",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }
}
