/*
 * Starts two companion desktop programs from the back office. For each one, TryLaunch looks first
 * at a path remembered in a shared settings file, then at fixed candidate locations, and starts
 * the first file that exists. If none exists, it asks the user whether to browse, remembers the
 * chosen file and starts it. Remembered paths are stored as key=path lines in a file under the
 * common application data folder, read and rewritten on each use. Every failure ends in false,
 * with a message box when the process cannot start.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

using Microsoft.Win32;

namespace RetailERP.Presentation.BackOffice.Services;

/// <summary>Launch paired on-prem products from ERP (absolute paths only — never relative).</summary>
public static class SilicaPlusProductLauncher
{
    public static bool TryLaunchPayrollSystem(System.Windows.Window owner)
    {
        string[] candidates =
        [
            @"C:\PayrollSystem\PayrollSystem.Presentation.exe",
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "PayrollSystem",
                "PayrollSystem.Presentation.exe"),
            @"D:\PAYROLL\PayrollSystem.Presentation.exe",
        ];

        return TryLaunch(owner, "PayrollSystem", "Payroll System",
            "Run payroll, payslips, and SARS EMP/IRP5 reports.", candidates);
    }

    public static bool TryLaunchSystemBackup(System.Windows.Window owner)
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string[] candidates =
        [
            System.IO.Path.Combine(pf, "System Backup", "UI", "SystemBackup.UI.exe"),
            @"C:\System Backup\UI\SystemBackup.UI.exe",
            @"D:\BackupSystem\UI\SystemBackup.UI.exe",
        ];

        return TryLaunch(owner, "SystemBackup", "Silica System Backup",
            "Schedule backups, restore files, and protect shop data.", candidates);
    }

    private static bool TryLaunch(
        System.Windows.Window owner,
        string productKey,
        string productTitle,
        string productDescription,
        IEnumerable<string> defaultCandidates)
    {
        // A found path is started without any prompt; the locate flow below runs only when no
        // candidate exists.
        var path = ResolveExecutable(productKey, defaultCandidates);
        if (path is not null)
            return StartProcess(owner, productTitle, path);

        var result = System.Windows.MessageBox.Show(owner,
            $"{productTitle} is not installed in the default location.\n\n{productDescription}\n\nWould you like to locate the program manually?",
            productTitle,
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes)
            return false;

        var dlg = new OpenFileDialog
        {
            Title           = $"Locate {productTitle}",
            Filter          = "Application (*.exe)|*.exe",
            CheckFileExists = true,
        };

        if (dlg.ShowDialog(owner) != true)
            return false;

        // The choice is saved before starting, so it stays remembered even if the start then
        // fails.
        RememberPath(productKey, dlg.FileName);
        return StartProcess(owner, productTitle, dlg.FileName);
    }

    private static string? ResolveExecutable(string productKey, IEnumerable<string> defaultCandidates)
    {
        var remembered = LoadRememberedPath(productKey);
        // The remembered path goes first, so the user's earlier choice wins over the fixed
        // locations. The order of the fixed list decides among the rest.
        var candidates = remembered is not null
            ? new[] { remembered }.Concat(defaultCandidates)
            : defaultCandidates;

        return candidates.FirstOrDefault(File.Exists);
    }

    private static bool StartProcess(System.Windows.Window owner, string productTitle, string path)
    {
        try
        {
            // Starts through the shell with the executable's own folder as working directory,
            // falling back to the current directory when no folder can be derived.
            Process.Start(new ProcessStartInfo
            {
                FileName         = path,
                UseShellExecute  = true,
                WorkingDirectory = Path.GetDirectoryName(path) ?? Environment.CurrentDirectory,
            });
            return true;
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(owner,
                $"Could not start {productTitle}:\n{ex.Message}",
                productTitle,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    private static string SettingsPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "RetailERP",
        "plus-products.json");

    private static string? LoadRememberedPath(string productKey)
    {
        // Any read error counts as no remembered path.
        try
        {
            if (!File.Exists(SettingsPath))
                return null;

            foreach (var line in File.ReadAllLines(SettingsPath))
            {
                var entry = line.Trim();
                // Matching on the "key=" prefix ignores case, and the first matching line wins.
                // For example, "PayrollSystem=D:\P\app.exe" has 14 characters sliced off, leaving
                // the path.
                if (!entry.StartsWith($"{productKey}=", StringComparison.OrdinalIgnoreCase))
                    continue;

                var path = entry[(productKey.Length + 1)..].Trim();
                // A remembered file that no longer exists is ignored, so the fixed candidates take
                // over.
                return File.Exists(path) ? path : null;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private static void RememberPath(string productKey, string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Earlier lines for the same key are dropped before the new one is appended. Each key
            // keeps one entry and other keys' lines are preserved.
            var lines = File.Exists(SettingsPath)
                ? File.ReadAllLines(SettingsPath).Where(l => !l.TrimStart().StartsWith(
                    $"{productKey}=", StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<string>();

            lines.Add($"{productKey}={path}");
            File.WriteAllLines(SettingsPath, lines);
        }
        catch
        {
            // Best-effort local preference only.
        }
    }
}
