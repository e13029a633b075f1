/*
 * A WPF window that previews payment journals posted to the wrong account and then posts
 * reclassification entries for them. On load it checks the current user's permissions and closes
 * the window if the check fails. Preview and Apply both call the reclassification use case and
 * pass its result to BindRows. BindRows fills the grid, sets the pending count and enables Apply
 * only when that count is above zero, so Apply acts on whatever result was bound last.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class ReclassifyPaymentJournalsWindow : Window
{
    private readonly ReclassifyMispostedPaymentJournals _reclassify;
    private readonly PermissionEvaluator _permissionEvaluator;
    /// <summary>
    /// Number of candidates in the last bound result that are not yet reclassified. It starts at 0
    /// and is reset to 0 when a preview fails, so Apply refuses to run until a successful preview
    /// finds pending rows.
    /// </summary>
    private int _pendingCount;

    public ReclassifyPaymentJournalsWindow(
        ReclassifyMispostedPaymentJournals reclassify,
        PermissionEvaluator permissionEvaluator)
    {
        _reclassify = reclassify ?? throw new ArgumentNullException(nameof(reclassify));
        _permissionEvaluator = permissionEvaluator ?? throw new ArgumentNullException(nameof(permissionEvaluator));

        InitializeComponent();

        // The check runs once the window has loaded, with the warning box owned by this window. If
        // the check fails, the window closes itself.
        Loaded += (_, _) =>
        {
            if (!EnsurePermission())
            {
                Close();
            }
        };
    }

    private bool EnsurePermission()
    {
        var user = CurrentUserSession.Current;
        // Either permission is enough; the warning is shown only when the user has neither.
        if (_permissionEvaluator.Can(user, "ledger.journal_entry")
            || _permissionEvaluator.Can(user, "ledger.ledger_maintenance"))
        {
            return true;
        }

        MessageBox.Show(
            this,
            "You do not have permission to run payment journal reclassification.",
            "Reclassify Payment Journals",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private async void BtnPreview_Click(object sender, RoutedEventArgs e)
    {
        // RunPreviewAsync catches its own exceptions, so nothing escapes this async void handler.
        await RunPreviewAsync().ConfigureAwait(true);
    }

    private async void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // This guard catches the case where no preview has run yet, or where the last bound result
        // had nothing pending.
        if (_pendingCount == 0)
        {
            MessageBox.Show(
                this,
                "No pending mis-posted payment journals were found.",
                "Reclassify Payment Journals",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"Apply {_pendingCount} reclassification journal(s)?\n\n" +
            "This will move balances between 1100 (Cash on Hand) and 1110 (Bank).",
            "Confirm Reclassification",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
            return;

        try
        {
            BtnPreview.IsEnabled = false;
            BtnApply.IsEnabled = false;
            TxtStatus.Text = "Posting reclassification journals...";

            // Both buttons stay disabled while posting. On success the returned result is rebound,
            // which recomputes the pending count. If every candidate is now corrected, Apply stays
            // disabled.
            var result = await _reclassify.ExecuteAsync(CancellationToken.None).ConfigureAwait(true);
            BindRows(result);
            TxtStatus.Text = $"Applied {result.ReclassifiedCount} correction(s) totalling {result.TotalAmount:N2}.";

            MessageBox.Show(
                this,
                $"Reclassification complete.\n\nCorrections posted: {result.ReclassifiedCount}\nTotal amount moved: {result.TotalAmount:N2}",
                "Reclassify Payment Journals",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Reclassification failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Only Preview is re-enabled here. After a failed apply, Apply stays disabled until a
            // new preview binds fresh rows.
            BtnPreview.IsEnabled = true;
        }
    }

    private async Task RunPreviewAsync()
    {
        try
        {
            BtnPreview.IsEnabled = false;
            BtnApply.IsEnabled = false;
            TxtStatus.Text = "Scanning journals...";

            var result = await _reclassify.PreviewAsync(CancellationToken.None).ConfigureAwait(true);
            BindRows(result);
            TxtStatus.Text = _pendingCount == 0
                ? "No mis-posted payment journals found."
                : $"Found {_pendingCount} journal(s) to correct (total {result.TotalAmount:N2}).";
        }
        catch (Exception ex)
        {
            // On failure the grid and count are cleared. Apply was disabled above and remains so,
            // which stops it from acting on stale data.
            Grid.ItemsSource = null;
            _pendingCount = 0;
            TxtStatus.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "Preview failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnPreview.IsEnabled = true;
        }
    }

    private void BindRows(ReclassifyMispostedPaymentJournals.Result result)
    {
        // Each candidate becomes a display row with an invariant yyyy-MM-dd date. For example, 3
        // candidates with one already reclassified give 3 rows (one Corrected, two Pending), a
        // pending count of 2, and an enabled Apply button.
        var rows = result.Candidates.Select(c => new Row
        {
            PostedDateText = c.PostedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            JournalNumber = c.JournalNumber,
            EntryType = c.EntryType,
            PaymentMethod = c.PaymentMethod.ToString(),
            ActualAccountCode = c.ActualAccountCode,
            ExpectedAccountCode = c.ExpectedAccountCode,
            Amount = c.Amount,
            StatusText = c.AlreadyReclassified ? "Corrected" : "Pending",
            Reference = c.Reference
        }).ToList();

        Grid.ItemsSource = rows;
        _pendingCount = result.Candidates.Count(c => !c.AlreadyReclassified);
        BtnApply.IsEnabled = _pendingCount > 0;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// A flat display model for the grid. String properties default to empty rather than null.
    /// </summary>
    private sealed class Row
    {
        public string PostedDateText { get; init; } = string.Empty;
        public string JournalNumber { get; init; } = string.Empty;
        public string EntryType { get; init; } = string.Empty;
        public string PaymentMethod { get; init; } = string.Empty;
        public string ActualAccountCode { get; init; } = string.Empty;
        public string ExpectedAccountCode { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public string StatusText { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
    }
}
