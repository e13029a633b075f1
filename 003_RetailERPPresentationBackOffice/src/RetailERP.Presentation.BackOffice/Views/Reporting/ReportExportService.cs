/*
 * Shared, stateless helpers for report windows. One saves CSV text through a save dialog, one
 * shows a FlowDocument in a modal preview owned by the calling window, and one builds the
 * "prepared by" text from the signed-in session user.
 */
namespace RetailERP.Presentation.BackOffice.Views.Reporting
{
    using Microsoft.Win32;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Documents;
    using RetailERP.Presentation.BackOffice.Security;

    internal static class ReportExportService
    {
        /// <summary>
        /// Returns false with an empty path when the dialog is cancelled. Otherwise it writes the
        /// content as UTF-8, replacing an existing file once the overwrite prompt is accepted, and
        /// returns the chosen path.
        /// </summary>
        public static bool TrySaveCsv(Window owner, string defaultFileName, string csvContent, out string path)
        {
            path = string.Empty;

            var dialog = new SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = defaultFileName
            };

            if (dialog.ShowDialog(owner) != true)
            {
                return false;
            }

            File.WriteAllText(dialog.FileName, csvContent, Encoding.UTF8);
            path = dialog.FileName;
            return true;
        }

        public static void ShowPreview(Window owner, string title, FlowDocument document)
        {
            // Reuses the statement preview window from the accounting views, centred over the
            // owner. ShowDialog blocks until the preview is closed.
            var preview = new RetailERP.Presentation.BackOffice.Views.Accounting.CustomerStatementPrinter.StatementPreviewWindow(document, title)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            preview.ShowDialog();
        }

        /// <summary>
        /// Uses the user name first, then the user id as text, and "Unknown user" when there is no
        /// session user.
        /// </summary>
        public static string BuildPreparedByDisplay()
        {
            RetailERP.Application.Security.UserContext? user = CurrentUserSession.Current;
            if (user is null)
            {
                return "Unknown user";
            }

            if (!string.IsNullOrWhiteSpace(user.UserName))
            {
                return user.UserName;
            }

            return user.UserId.ToString();
        }
    }
}
