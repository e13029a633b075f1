/*
 * Handles the matching side of a bank reconciliation window: it imports statement lines while
 * skipping duplicates, suggests and applies automatic matches, records manual one-to-many matches,
 * and supports unmatching, clearing imported lines, showing the balance summary, and saving or
 * completing the reconciliation. All of these work from shared window state: the in-memory
 * `_statementRows`, the selected `_currentBankAccountId` and `_currentGLAccountId`, and
 * `_bookBalanceGl`. Every write opens its own short-lived context from `CreateDbContext` and saves
 * once. After a successful write, the handlers reload the statement lines, then the unmatched
 * journals, and then refresh the summary, because the grids and totals are read from that reloaded
 * state.
 */
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RetailERP.Infrastructure.Persistence.Entities;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class BankReconciliationWindow : Window
{
    /// <summary>
    /// Imports a batch and returns the counts imported, skipped and auto-matched. A line is skipped
    /// if its exact duplicate key is already in `existingKeys`, or if it is a card settlement whose
    /// date-and-amount family is already present. `existingKeys` is updated in place.
    /// `_currentBankAccountId` must be set, because `.Value` throws on a null nullable.
    /// </summary>
    private async Task<BankStatementImportResultDto> ImportStatementLinesAsync(
        IReadOnlyList<BankStatementImportLineDto> lines,
        HashSet<string> existingKeys,
        IReadOnlyList<(DateTime StatementDate, decimal Amount, string Description, string Reference)> existingLines,
        bool autoMatchAfterImport)
    {
        await using var db = CreateDbContext();
        var importedEntities = new List<BankStatementLineEntity>();
        var skippedDuplicates = 0;
        // Settlement family keys are compared case-insensitively, so keys that differ only in
        // letter case count as the same family.
        var settlementFamiliesInBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Seeding the set with settlements already stored means a newly imported settlement is
        // rejected if its family already exists in the database, not only if it repeats within
        // this batch.
        foreach (var existing in existingLines)
        {
            if (BankStatementSettlementDeduper.IsCardSettlementDescription(existing.Description))
                settlementFamiliesInBatch.Add(
                    BankStatementSettlementDeduper.BuildSettlementFamilyKey(existing.StatementDate, existing.Amount));
        }

        foreach (var line in lines)
        {
            var key = BankReconciliationMatcher.BuildDuplicateKey(
                line.StatementDate, line.Amount, line.Description, line.Reference);

            if (existingKeys.Contains(key))
            {
                skippedDuplicates++;
                continue;
            }

            if (BankStatementSettlementDeduper.IsCardSettlementDescription(line.Description))
            {
                var settlementKey = BankStatementSettlementDeduper.BuildSettlementFamilyKey(
                    line.StatementDate, line.Amount);
                // `Add` returns false when the family is already present. So two card settlement
                // lines with the same date and amount count once, even if their references or
                // descriptions differ.
                if (!settlementFamiliesInBatch.Add(settlementKey))
                {
                    skippedDuplicates++;
                    continue;
                }
            }

            var entity = new BankStatementLineEntity
            {
                Id = Guid.NewGuid(),
                BankAccountId = _currentBankAccountId!.Value,
                StatementDate = line.StatementDate,
                Description = line.Description,
                Amount = line.Amount,
                Reference = line.Reference,
                IsReconciled = false,
                CreatedUtc = DateTime.UtcNow
            };

            db.BankStatementLines.Add(entity);
            importedEntities.Add(entity);
            // Recording the key here means a line repeated later in the same batch is caught by
            // the exact-key check above.
            existingKeys.Add(key);
        }

        // The whole batch is saved before auto-matching starts, because `ApplyMatchAsync` reads
        // each statement line back from the database through a new context.
        await db.SaveChangesAsync().ConfigureAwait(true);

        var matched = 0;
        if (autoMatchAfterImport && importedEntities.Count > 0)
        {
            // Auto-match reads the statement rows on screen: load the lines just imported into them first.
            await LoadStatementLinesAsync().ConfigureAwait(true);
            // The journal side is refreshed as well, so both grids reflect current data before
            // suggestions are built.
            await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);
            matched = await AutoMatchStatementLinesAsync(
                importedEntities.Select(x => x.Id).ToList()).ConfigureAwait(true);
        }

        return new BankStatementImportResultDto(
            importedEntities.Count,
            skippedDuplicates,
            matched);
    }

    /// <summary>
    /// Tries to auto-match every unreconciled row currently loaded. The button stays disabled while
    /// this runs and is re-enabled in `finally` whether the run succeeds or fails.
    /// </summary>
    private async void BtnAutoMatchAll_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnAutoMatchAll.IsEnabled = false;
            // The ids come from the on-screen rows, so any lines not loaded into `_statementRows`
            // are not considered.
            var unmatchedIds = _statementRows.Where(x => !x.IsReconciled).Select(x => x.Id).ToList();
            var matched = await AutoMatchStatementLinesAsync(unmatchedIds).ConfigureAwait(true);
            await LoadStatementLinesAsync().ConfigureAwait(true);
            await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);
            UpdateSummary();
            StatusText.Text = matched > 0
                ? $"Auto-matched {matched} statement line(s) using a {GetMatchToleranceDays()}-day date tolerance."
                : "No auto-matches found. Increase tolerance days or match manually.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Auto-match failed: {ex.Message}";
        }
        finally
        {
            BtnAutoMatchAll.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns how many suggestions were actually applied. It returns 0 when there are no ids or no
    /// GL account is selected. `_matcher` proposes pairs within the date tolerance, and each pair
    /// is applied separately. A false result, such as a line that is already reconciled, is simply
    /// not counted. An exception from `ApplyMatchAsync` ends the loop, but matches applied before
    /// it stay saved.
    /// </summary>
    private async Task<int> AutoMatchStatementLinesAsync(IReadOnlyList<Guid> statementLineIds)
    {
        if (statementLineIds.Count == 0 || _currentGLAccountId is null)
            return 0;

        var days = GetMatchToleranceDays();
        // Rows that are already reconciled are filtered out here, so passing every id is harmless.
        var unmatched = _statementRows
            .Where(x => statementLineIds.Contains(x.Id) && !x.IsReconciled)
            .Select(x => (x.Id, x.StatementDate, x.Amount, x.Reference, x.Description))
            .ToList();

        var suggestions = _matcher.SuggestGreedyMatches(
            unmatched,
            BuildJournalCandidates(),
            days);

        var matched = 0;
        foreach (var (statementLineId, suggestion) in suggestions)
        {
            if (await ApplyMatchAsync(statementLineId, [suggestion.JournalEntryId]).ConfigureAwait(true))
                matched++;
        }

        return matched;
    }

    /// <summary>
    /// Marks one statement line as reconciled against one or more journals. It returns false for an
    /// empty or null list, a missing line, or a line that is already reconciled. It throws if any
    /// of the journals already has a match row, whichever statement line that row belongs to. This
    /// method touches no controls, so it can continue off the UI thread after
    /// `ConfigureAwait(false)`.
    /// </summary>
    private async Task<bool> ApplyMatchAsync(Guid statementLineId, IReadOnlyList<Guid> journalEntryIds)
    {
        if (journalEntryIds is null || journalEntryIds.Count == 0)
            return false;

        // Duplicates are removed so each journal gets only one match row. For example, [A, A, B]
        // becomes [A, B], and `MatchedJournalEntryId` is set to A.
        var distinctIds = journalEntryIds.Distinct().ToList();

        await using var db = CreateDbContext();
        var entity = await db.BankStatementLines.FirstOrDefaultAsync(x => x.Id == statementLineId).ConfigureAwait(false);
        if (entity is null || entity.IsReconciled)
            return false;

        var alreadyMatched = await db.BankStatementLineMatches
            .AsNoTracking()
            .Where(x => distinctIds.Contains(x.JournalEntryId))
            .Select(x => x.JournalEntryId)
            .ToListAsync()
            .ConfigureAwait(false);

        // This throws instead of returning false, so the callers' catch blocks can show the reason
        // in the status bar.
        if (alreadyMatched.Count > 0)
            throw new InvalidOperationException("One or more selected journals are already matched to another statement line.");

        var now = DateTime.UtcNow;
        entity.IsReconciled = true;
        // Only the first journal is stored on the line itself. The full set of journals lives in
        // the match rows added below.
        entity.MatchedJournalEntryId = distinctIds[0];
        entity.UpdatedUtc = now;

        foreach (var journalEntryId in distinctIds)
        {
            db.BankStatementLineMatches.Add(new BankStatementLineMatchEntity
            {
                Id = Guid.NewGuid(),
                StatementLineId = statementLineId,
                JournalEntryId = journalEntryId,
                CreatedUtc = now
            });
        }

        await db.SaveChangesAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Matches the selected statement line to the selected journals. The checks run in order: a
    /// statement line is selected, at least one journal is selected, the line is still unmatched,
    /// and the amounts tally. The match is applied only after all of them pass.
    /// </summary>
    private async void BtnMarkReconciled_Click(object sender, RoutedEventArgs e)
    {
        if (StatementGrid.SelectedItem is not StatementLineRow statLine)
        {
            StatusText.Text = "Select a statement line to match.";
            return;
        }

        var journals = JournalGrid.SelectedItems.OfType<JournalLineRow>().ToList();
        if (journals.Count == 0)
        {
            StatusText.Text = "Select one or more journal entries to match (Ctrl+click for multiple).";
            return;
        }

        if (statLine.IsReconciled)
        {
            StatusText.Text = "This statement line is already matched.";
            return;
        }

        var journalSum = journals.Sum(x => x.Amount);
        // The gap must be under one cent. For example, journals totalling 1,199.99 against a
        // statement line of 1,200.00 give a difference of 0.01, so the match is rejected.
        if (Math.Abs(journalSum - statLine.Amount) >= 0.01m)
        {
            MessageBox.Show(this,
                $"Selected journals total {journalSum:N2}, but the statement line is {statLine.Amount:N2}.\n\n" +
                "Amounts must tally before matching (e.g. R400 + R500 + R300 = R1,200 EFT).",
                "Match amounts",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            StatusText.Text = $"Amounts do not tally (journals {journalSum:N2} vs statement {statLine.Amount:N2}).";
            return;
        }

        try
        {
            var matched = await ApplyMatchAsync(statLine.Id, journals.Select(x => x.JournalEntryId).ToList())
                .ConfigureAwait(true);

            // A false result, such as a line reconciled elsewhere since the grid was loaded,
            // leaves the screen and status unchanged.
            if (matched)
            {
                await LoadStatementLinesAsync().ConfigureAwait(true);
                await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);
                UpdateSummary();
                StatusText.Text = journals.Count == 1
                    ? $"Matched: {statLine.Description} ↔ {journals[0].Reference}"
                    : $"Matched: {statLine.Description} ↔ {journals.Count} journals totalling {journalSum:N2}";
                UpdateMatchSelectionHint();
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Match failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Removes every match row for the selected line and clears its reconciled flag and primary
    /// journal, all in one save. If the line no longer exists in the database, nothing changes and
    /// no status is shown.
    /// </summary>
    private async void BtnUnmatch_Click(object sender, RoutedEventArgs e)
    {
        if (StatementGrid.SelectedItem is not StatementLineRow statLine)
        {
            StatusText.Text = "Select a matched statement line to unmatch.";
            return;
        }

        if (!statLine.IsReconciled)
        {
            StatusText.Text = "This line is not currently matched.";
            return;
        }

        try
        {
            await using var db = CreateDbContext();
            var entity = await db.BankStatementLines.FirstOrDefaultAsync(x => x.Id == statLine.Id).ConfigureAwait(true);
            if (entity is not null)
            {
                var existingMatches = await db.BankStatementLineMatches
                    .Where(x => x.StatementLineId == statLine.Id)
                    .ToListAsync()
                    .ConfigureAwait(true);

                db.BankStatementLineMatches.RemoveRange(existingMatches);
                entity.IsReconciled = false;
                entity.MatchedJournalEntryId = null;
                entity.UpdatedUtc = DateTime.UtcNow;
                await db.SaveChangesAsync().ConfigureAwait(true);

                await LoadStatementLinesAsync().ConfigureAwait(true);
                await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);
                UpdateSummaryOnUi();
                // The count of released journals is only shown when more than one match row was
                // removed.
                SetStatusOnUi(existingMatches.Count > 1
                    ? $"Line unmatched ({existingMatches.Count} journals released)."
                    : "Line unmatched.");
                UpdateMatchSelectionHint();
            }
        }
        catch (Exception ex)
        {
            SetStatusOnUi("Unmatch failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes imported statement lines for the current bank account. Answering Yes deletes only
    /// unmatched lines. Answering No deletes all lines, but only after a second OK confirmation.
    /// Journal entries are not touched.
    /// </summary>
    private async void BtnClearStatementLines_Click(object sender, RoutedEventArgs e)
    {
        if (_currentBankAccountId is null)
        {
            StatusText.Text = "Select a bank account first.";
            return;
        }

        // The counts in the prompt come from the loaded rows, while the deletion below queries the
        // database. The reported number of deleted lines can therefore differ from the prompt.
        var unmatchedCount = _statementRows.Count(x => !x.IsReconciled);
        var matchedCount = _statementRows.Count(x => x.IsReconciled);
        var total = _statementRows.Count;

        if (total == 0)
        {
            StatusText.Text = "No statement lines to clear.";
            return;
        }

        var choice = MessageBox.Show(this,
            $"Clear imported statement lines for this bank account?\n\n" +
            $"Unmatched: {unmatchedCount}\nMatched: {matchedCount}\nTotal: {total}\n\n" +
            "Yes = clear unmatched only (keeps matched work)\n" +
            "No = clear ALL statement lines (matched + unmatched)\n" +
            "Cancel = do nothing\n\n" +
            "Journal entries are never deleted — only the imported bank lines.",
            "Clear Import",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        if (choice == MessageBoxResult.Cancel)
        {
            StatusText.Text = "Clear cancelled.";
            return;
        }

        var clearAll = choice == MessageBoxResult.No;
        if (clearAll)
        {
            var confirm = MessageBox.Show(this,
                $"Delete ALL {total} statement line(s) for this bank?\n\n" +
                "This cannot be undone. Re-import the Capitec PDF afterwards.",
                "Confirm clear all",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.OK)
            {
                StatusText.Text = "Clear cancelled.";
                return;
            }
        }

        try
        {
            await using var db = CreateDbContext();
            var query = db.BankStatementLines.Where(x => x.BankAccountId == _currentBankAccountId);
            if (!clearAll)
                query = query.Where(x => !x.IsReconciled);

            var toDelete = await query.ToListAsync().ConfigureAwait(true);
            if (toDelete.Count == 0)
            {
                StatusText.Text = clearAll ? "No statement lines found." : "No unmatched statement lines to clear.";
                return;
            }

            var ids = toDelete.Select(x => x.Id).ToList();
            var matches = await db.BankStatementLineMatches
                .Where(x => ids.Contains(x.StatementLineId))
                .ToListAsync()
                .ConfigureAwait(true);

            // Any match rows that point at the deleted lines are removed in the same save as the
            // lines themselves, so no match is left referring to a deleted line.
            db.BankStatementLineMatches.RemoveRange(matches);
            db.BankStatementLines.RemoveRange(toDelete);
            await db.SaveChangesAsync().ConfigureAwait(true);

            await LoadStatementLinesAsync().ConfigureAwait(true);
            await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);
            UpdateSummaryOnUi();
            SetStatusOnUi(clearAll
                ? $"Cleared all {toDelete.Count} statement line(s). Re-import the Capitec PDF when ready."
                : $"Cleared {toDelete.Count} unmatched statement line(s).");
            UpdateMatchSelectionHint();
        }
        catch (Exception ex)
        {
            SetStatusOnUi("Clear failed: " + ex.Message);
        }
    }

    /// <summary>
    /// If called from another thread, this marshals the summary update onto the UI thread.
    /// `Dispatcher.Invoke` blocks until the update has run.
    /// </summary>
    private void UpdateSummaryOnUi()
    {
        if (Dispatcher.CheckAccess())
        {
            UpdateSummary();
            return;
        }

        Dispatcher.Invoke(UpdateSummary);
    }

    /// <summary>
    /// This is the status-text counterpart of `UpdateSummaryOnUi`, following the same thread check.
    /// </summary>
    private void SetStatusOnUi(string text)
    {
        if (Dispatcher.CheckAccess())
        {
            StatusText.Text = text;
            return;
        }

        Dispatcher.Invoke(() => StatusText.Text = text);
    }

    /// <summary>
    /// The difference is the statement balance typed in `TxtStatementBalance` minus
    /// `_bookBalanceGl`. The unreconciled total is the net sum of unmatched line amounts; it is
    /// displayed but plays no part in the difference.
    /// </summary>
    private void UpdateSummary()
    {
        var stmtBalance = ParseDecimalSafe(TxtStatementBalance.Text);
        var unreconciled = _statementRows.Where(x => !x.IsReconciled).Sum(x => x.Amount);

        var bookBalance = _bookBalanceGl;
        var diff = stmtBalance - bookBalance;

        TxtSummaryStatementBalance.Text = stmtBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        TxtSummaryBookBalance.Text = bookBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        TxtSummaryUnreconciled.Text = unreconciled.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        TxtSummaryDifference.Text = diff.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // The difference shows green only when it would display as 0.00. For example, 1000.00 −
        // 999.996 = 0.004, which is green.
        TxtSummaryDifference.Foreground = Math.Abs(diff) < 0.005m ? Brushes.DarkGreen : Brushes.DarkRed;
    }

    /// <summary>
    /// Saves the reconciliation header without marking it complete. The button is disabled during
    /// the save and re-enabled afterwards.
    /// </summary>
    private async void BtnSaveRecon_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnSaveRecon.IsEnabled = false;
            await SaveReconciliationHeaderAsync(false).ConfigureAwait(true);
            StatusText.Text = "Reconciliation saved.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Save failed: {ex.Message}";
        }
        finally
        {
            BtnSaveRecon.IsEnabled = true;
        }
    }

    /// <summary>
    /// Marks the reconciliation complete. It asks for confirmation first if the balances differ by
    /// half a cent or more, or if any loaded line is still unmatched. After a successful save it
    /// locks the save, match, unmatch and complete buttons.
    /// </summary>
    private async void BtnComplete_Click(object sender, RoutedEventArgs e)
    {
        var stmtBalance = ParseDecimalSafe(TxtStatementBalance.Text);
        var unreconciled = _statementRows.Where(x => !x.IsReconciled).Sum(x => x.Amount);
        var unmatchedCount = _statementRows.Count(x => !x.IsReconciled);
        var diff = stmtBalance - _bookBalanceGl;

        if (Math.Abs(diff) >= 0.005m || unmatchedCount > 0)
        {
            // For example, with a balance difference of 12.50 and two unmatched lines netting
            // 12.50, both sentences appear in the prompt.
            var message = Math.Abs(diff) >= 0.005m
                ? $"Statement vs book difference is {diff:0.00}."
                : "Statement and book balances agree.";
            if (unmatchedCount > 0)
                message += $" {unmatchedCount} statement line(s) are still unmatched (net {unreconciled:0.00}).";

            if (MessageBox.Show(this,
                $"{message}\n\nMark reconciliation as complete anyway?",
                "Bank Reconciliation",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        try
        {
            BtnComplete.IsEnabled = false;
            await SaveReconciliationHeaderAsync(true).ConfigureAwait(true);
            StatusText.Text = "Reconciliation marked as complete.";
            BtnComplete.IsEnabled = false;
            BtnSaveRecon.IsEnabled = false;
            BtnMarkReconciled.IsEnabled = false;
            BtnUnmatch.IsEnabled = false;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Complete failed: {ex.Message}";
            // On failure only the complete button is re-enabled, since the other buttons were not
            // disabled before the save.
            BtnComplete.IsEnabled = true;
        }
    }
}
