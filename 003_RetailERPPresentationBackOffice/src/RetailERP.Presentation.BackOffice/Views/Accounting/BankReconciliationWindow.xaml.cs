/*
 * Drives a WPF window that reconciles one bank account's statement lines against the journal lines
 * posted to its GL account. On load it seeds and re-links bank-account rows, then lists only
 * accounts tied to the active 1110 GL account. Choosing an account stores its ids in fields that
 * the Load, add-line, matching and import handlers all read. Each database step opens its own
 * short-lived context and does its query off the UI thread. Results are pushed into the two
 * observable collections bound to the grids through the Dispatcher. Journal suggestions come from
 * the shared matcher using a day tolerance read from a text box, and imports pass through a
 * preview dialog and a settlement deduper before they are saved.
 */
using Microsoft.Win32;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Domain.Enums;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Infrastructure.Persistence.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Accounting
{
    public partial class BankReconciliationWindow : Window
    {
        /// <summary>
        /// The bank-account id and its GL account id are set together by SelectBankAccount and
        /// cleared together whenever the account list is rebuilt; the Load, add-line and import
        /// handlers stop with a status message while the bank-account id is null.
        /// </summary>
        private Guid? _currentBankAccountId;
        private Guid? _currentGLAccountId;
        private Guid? _currentReconciliationId;
        /// <summary>
        /// Holds the GL book balance; it is reset to zero whenever the account list is rebuilt, so
        /// a previous account's balance never shows against a newly listed one.
        /// </summary>
        private decimal _bookBalanceGl;

        /// <summary>
        /// Bound to StatementGrid in the constructor; it is only cleared and refilled inside
        /// Dispatcher callbacks, so grid updates happen on the UI thread.
        /// </summary>
        private readonly ObservableCollection<StatementLineRow> _statementRows
            = new ObservableCollection<StatementLineRow>();

        /// <summary>
        /// Bound to JournalGrid; it also serves as the candidate pool for the matcher, so match
        /// suggestions reflect whatever the last journal load put here.
        /// </summary>
        private readonly ObservableCollection<JournalLineRow> _journalRows
            = new ObservableCollection<JournalLineRow>();

        /// <summary>
        /// One parser instance per file type; the CSV parser is also handed to the preview dialog
        /// so it can re-parse the same text with a different preset.
        /// </summary>
        private readonly ParseBankStatementCsv _csvParser = new ParseBankStatementCsv();
        private readonly ParseCapitecBankStatementPdf _pdfParser = new ParseCapitecBankStatementPdf();
        private readonly BankReconciliationMatcher _matcher = new BankReconciliationMatcher();

        public BankReconciliationWindow()
        {
            InitializeComponent();
            HelpContextHelper.Attach(this, "basics-bank-recon");

            StatementGrid.ItemsSource = _statementRows;
            JournalGrid.ItemsSource = _journalRows;

            // The date is set to today before SelectedDateChanged is subscribed, so this initial
            // assignment does not trigger a book-balance refresh.
            StatementDatePicker.SelectedDate = DateTime.Today;
            TxtStatementBalance.TextChanged += (_, _) => UpdateSummaryOnUi();
            StatementDatePicker.SelectedDateChanged += StatementDatePicker_SelectedDateChanged;
            Loaded += BankReconciliationWindow_Loaded;
        }

        /// <summary>Bank statement closing balance is often entered; refresh GL book balance so summary stays accurate.</summary>
        private async void StatementDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // This is skipped until the window is loaded and an account with a GL id is selected,
            // because there is nothing to refresh the balance for before then.
            if (!IsLoaded || _currentGLAccountId is null)
                return;
            try
            {
                // The balance is refreshed first so that the summary recomputed on the next line
                // uses the new figure.
                await RefreshBookBalanceAsync();
                UpdateSummaryOnUi();
            }
            catch
            {
                // user may still be picking a date; ignore transient DB errors
            }
        }

        private async void BankReconciliationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // ConfigureAwait(true) returns to the UI thread, so the catch block can write the
                // failure to StatusText directly.
                await LoadBankAccountsAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Load failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs its steps in a fixed order: seed missing bank accounts, re-link cash-linked ones,
        /// then query the 1110 accounts. Because of this order, rows that were created or repaired
        /// in the same call already appear in the list.
        /// </summary>
        private async Task LoadBankAccountsAsync()
        {
            var path = RetailERP.Infrastructure.Persistence.PosSqliteFileLocator.GetPreferredMainDbPath();
            await using var db = RetailERP.Infrastructure.Persistence.RetailErpDbContextFactory.CreateForMainFile(path);
            // After ConfigureAwait(false) the rest of this method may run on a pool thread, which
            // is why every control and field change below goes through Dispatcher.InvokeAsync.
            await EnsureDefaultBankAccountAsync(db).ConfigureAwait(false);

            // Repair mis-linked rows: many users bank via the 1100 CASH account. If such a row exists
            // it too must point at 1110 Bank, AND we must make sure there's a 1110-linked bank account
            // so matching works. Otherwise the cash-linked accounts are invisible to the recon window
            // and journals filter to nothing.
            await RepairMislinkedBankAccountsAsync(db).ConfigureAwait(false);

            // Bank Reconciliation is ONLY for the 1110 Bank GL account. Hide accounts pointing at
            // 1100 Cash or any other GL so you never reconcile the wrong leg (e.g. 119 cash lines).
            var bankGl = await db.Accounts.AsNoTracking()
                .FirstOrDefaultAsync(a => a.IsActive && a.Code == "1110").ConfigureAwait(false);
            // With no active 1110 account, all selection state is cleared so the Load and import
            // handlers refuse to run against a stale account.
            if (bankGl is null)
            {
                _bankAccountItems = new List<BankAccountItem>();
                await Dispatcher.InvokeAsync(() =>
                {
                    CmbBankAccount.Items.Clear();
                    _currentBankAccountId = null;
                    _currentGLAccountId = null;
                    _currentReconciliationId = null;
                    _bookBalanceGl = 0m;
                    TxtSummaryBookBalance.Text = "0.00";
                    StatusText.Text =
                        "No 1110 Bank GL account found (or it is inactive). Activate 1110 Bank on the chart, then reopen.";
                }).Task.ConfigureAwait(false);
                return;
            }

            // Default accounts sort first, so index 0, which is selected automatically below, is
            // the default account when one exists.
            var banks = await db.BankAccounts.AsNoTracking()
                .Where(x => x.IsActive && x.GLAccountId == bankGl.Id)
                .OrderByDescending(x => x.IsDefault)
                .ThenBy(x => x.Name)
                .ToListAsync().ConfigureAwait(false);

            var items = banks.Select(x => new BankAccountItem
            {
                Id = x.Id,
                GLAccountId = x.GLAccountId,
                Name = x.Name,
                AccountNumber = x.AccountNumber,
                BankName = x.BankName
            }).ToList();

            // All selection state is cleared before the combo box is refilled, so an id from an
            // account that is no longer listed cannot survive a reload.
            await Dispatcher.InvokeAsync(() =>
            {
                CmbBankAccount.Items.Clear();
                _currentBankAccountId = null;
                _currentGLAccountId = null;
                _currentReconciliationId = null;
                _bookBalanceGl = 0;
                TxtSummaryBookBalance.Text = "0.00";
                _bankAccountItems = items;
                foreach (var item in items)
                    CmbBankAccount.Items.Add(item);

                if (items.Count > 0)
                {
                    CmbBankAccount.SelectedIndex = 0;
                    // The ids are set directly here rather than left to the combo box selection
                    // event, so they are in place as soon as this callback finishes.
                    SelectBankAccount(items[0]);
                    StatusText.Text =
                        items.Count == 1
                            ? $"{items[0].DisplayLabel} — click Load, then import your bank statement (PDF/CSV)."
                            : $"{items.Count} bank accounts (1110 Bank only). Select one then Load. Book = GL bank (not cash 1100).";
                }
                else
                {
                    // Reached when 1110 exists but no active bank account points at it, which can
                    // still happen if the seeded 1110 bank row was later deactivated.
                    StatusText.Text =
                        "No bank account for 1110 Bank. Run installer with clients\\<your-db>.db next to the publish folder, or fix data in Manage → Banking.";
                }
            }).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Creates one bank account for each active 1100 or 1110 GL account that no bank account
        /// references yet, copying the GL name and using the GL code as the account number.
        /// </summary>
        private static async Task EnsureDefaultBankAccountAsync(RetailErpDbContext db)
        {
            // This is computed before anything is added, so a default flag is only handed out when
            // the table started out empty.
            var isFirst = !await db.BankAccounts.AnyAsync().ConfigureAwait(false);

            // The ordering puts 1110 ahead of 1100, so when both are missing on an empty table,
            // the 1110 row is the one marked IsDefault.
            var missing = await db.Accounts.AsNoTracking()
                .Where(a => a.IsActive && (a.Code == "1110" || a.Code == "1100") && !db.BankAccounts.Any(b => b.GLAccountId == a.Id))
                .OrderBy(a => a.Code == "1110" ? 0 : 1)
                .ToListAsync().ConfigureAwait(false);

            foreach (var gl in missing)
            {
                // A seeded cash row gets AccountNumber equal to the cash GL code, which is exactly
                // the case that RepairMislinkedBankAccountsAsync leaves alone. As a result, this
                // seeding and that repair do not undo each other on the next load.
                db.BankAccounts.Add(new BankAccountEntity
                {
                    Id = Guid.NewGuid(),
                    Name = gl.Name,
                    AccountNumber = gl.Code,
                    BankName = "Default",
                    GLAccountId = gl.Id,
                    IsDefault = isFirst && gl == missing[0],
                    IsActive = true,
                    CreatedUtc = DateTime.UtcNow
                });
            }
            // This is called even when nothing was added; in that case EF Core has no pending
            // changes to write.
            await db.SaveChangesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// If the user entered a bank account pointing at the wrong GL account,
        /// journals will never match the statement lines — and the recon will go to difference.
        /// Auto-repair: re-point any active bank account currently linked to 1100 Cash
        /// over to 1110 Bank. Rows that are correctly linked to 1110
        /// are untouched, and so is the 1100 Cash account's own row (account number 1100).
        /// </summary>
        private static async Task RepairMislinkedBankAccountsAsync(RetailErpDbContext db)
        {
            var bankGl = await db.Accounts.AsNoTracking()
                .FirstOrDefaultAsync(a => a.IsActive && a.Code == "1110")
                .ConfigureAwait(false);
            if (bankGl is null)
                return;

            var cashGl = await db.Accounts.AsNoTracking()
                .FirstOrDefaultAsync(a => a.IsActive && a.Code == "1100")
                .ConfigureAwait(false);
            if (cashGl is null)
                return;

            // No AsNoTracking is used here because these entities are modified below and saved by
            // SaveChangesAsync.
            var victims = await db.BankAccounts
                .Where(x => x.IsActive && x.GLAccountId == cashGl.Id && x.AccountNumber != cashGl.Code)
                .ToListAsync().ConfigureAwait(false);
            if (victims.Count == 0)
                return;

            // Every victim is moved to the 1110 GL account. The next two checks only rewrite the
            // account number and name when they look like leftovers from the cash account, so
            // names that users typed themselves are kept.
            foreach (var v in victims)
            {
                v.GLAccountId = bankGl.Id;
                if (string.Equals(v.AccountNumber, "1100", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(v.AccountNumber))
                    v.AccountNumber = bankGl.Code;
                // The name is reset when it is blank, mentions 1100 anywhere, or equals the cash
                // GL name ignoring case; for example, a row named after the cash account is
                // renamed to the bank GL name.
                if (string.IsNullOrWhiteSpace(v.Name)
                    || v.Name.Contains("1100", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(v.Name, cashGl.Name, StringComparison.OrdinalIgnoreCase))
                    v.Name = bankGl.Name;
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// This only records ids. Nothing is reloaded here, so the grids keep the previous
        /// account's data until Load is clicked.
        /// </summary>
        private void SelectBankAccount(BankAccountItem item)
        {
            _currentBankAccountId = item.Id;
            _currentGLAccountId = item.GLAccountId;
        }

        private void CmbBankAccount_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbBankAccount.SelectedItem is BankAccountItem item)
                SelectBankAccount(item);
        }

        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is disabled during the load so that overlapping loads cannot clear
                // and refill the same collections at the same time; the finally block re-enables
                // it, including after the early return.
                BtnLoad.IsEnabled = false;
                StatusText.Text = "Loading...";

                if (_currentBankAccountId is null || _currentGLAccountId is null)
                {
                    StatusText.Text = "Select a bank account first.";
                    return;
                }

                // The statement lines and journal lines are loaded before the book balance, and
                // the summary is computed last once all three are in place.
                await LoadStatementLinesAsync().ConfigureAwait(true);
                await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);
                await RefreshBookBalanceAsync().ConfigureAwait(true);

                UpdateSummary();
                StatusText.Text =
                    "Loaded. Book balance is the GL bank balance. Enter the bank statement closing balance, then Match / Auto-Match.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Load failed: " + ex.Message;
            }
            finally
            {
                BtnLoad.IsEnabled = true;
            }
        }

        private async Task LoadStatementLinesAsync()
        {
            if (_currentBankAccountId is null)
                return;

            var path = RetailERP.Infrastructure.Persistence.PosSqliteFileLocator.GetPreferredMainDbPath();
            await using var db = RetailERP.Infrastructure.Persistence.RetailErpDbContextFactory.CreateForMainFile(path);
            var accountId = _currentBankAccountId.Value;
            // Lines are ordered by statement date and then by creation time, so lines on the same
            // day keep the order in which they were entered or imported.
            var lines = await db.BankStatementLines
                .Where(x => x.BankAccountId == accountId)
                .OrderBy(x => x.StatementDate)
                .ThenBy(x => x.CreatedUtc)
                .ToListAsync().ConfigureAwait(false);

            var rows = lines.Select(x =>
            {
                // The date is normalised once and reused for both the stored date and its display
                // text, so the two can never disagree.
                var date = ToLocalCalendarDate(x.StatementDate);
                return new StatementLineRow
                {
                    Id = x.Id,
                    StatementDate = date,
                    Description = x.Description ?? string.Empty,
                    Reference = x.Reference ?? string.Empty,
                    Amount = x.Amount,
                    IsReconciled = x.IsReconciled,
                    DateDisplay = date.ToString("yyyy-MM-dd"),
                    AmountDisplay = x.Amount.ToString("N2", CultureInfo.CurrentCulture)
                };
            }).ToList();

            // The rows are built off the UI thread and then swapped in with a single dispatcher
            // call.
            await Dispatcher.InvokeAsync(() =>
            {
                _statementRows.Clear();
                foreach (var item in rows)
                    _statementRows.Add(item);
            }).Task.ConfigureAwait(false);
        }

        private async Task LoadUnmatchedJournalEntriesAsync()
        {
            if (_currentBankAccountId is null || _currentGLAccountId is null)
                return;

            var path = RetailERP.Infrastructure.Persistence.PosSqliteFileLocator.GetPreferredMainDbPath();
            await using var db = RetailERP.Infrastructure.Persistence.RetailErpDbContextFactory.CreateForMainFile(path);
            var gl = _currentGLAccountId.Value;
            var bankId = _currentBankAccountId.Value;

            // Excludes every line of any journal entry that already has a match record, so
            // matching is tracked per entry and not per line. Each row's Amount is Debit minus
            // Credit, so money entering the bank is positive, like a statement deposit; for
            // example, debit 0 and credit 250 gives -250. Entries are listed newest first, and
            // year-end references are removed in memory after the query.
            var lines = await db.JournalEntryLines
                .Include(x => x.JournalEntry)
                .Where(x =>
                    x.AccountId == gl
                    && x.JournalEntry != null
                    && x.JournalEntry.Status != DocumentStatus.Voided                    && !db.BankStatementLineMatches.Any(m => m.JournalEntryId == x.JournalEntryId))
                .OrderByDescending(x => x.JournalEntry!.EntryDateUtc)
                .ToListAsync().ConfigureAwait(false);

            // Many GL rows share a reference (e.g. several EFT journals on one reference):
            // one statement line must be able to match ALL of them (multi-select in the grid).
            // Show each row distinctly with an amount attached for selection budgeting.
            // The year-end's carry-forward journals are not bank movements to match.
            var rows = lines.Where(x => !AccountingCarryForwardJournal.IsYearEndJournalReference(x.JournalEntry!.Reference)).Select(x => new JournalLineRow
            {
                JournalEntryId = x.JournalEntryId,
                JournalLineId = x.Id,
                EntryDate = ToLocalCalendarDate(x.JournalEntry!.EntryDateUtc),
                Reference = x.JournalEntry!.Reference ?? string.Empty,
                Description = x.JournalEntry!.Memo ?? x.Description ?? string.Empty,
                Amount = x.Debit - x.Credit,
                DateDisplay = ToLocalCalendarDate(x.JournalEntry!.EntryDateUtc).ToString("yyyy-MM-dd"),
                AmountDisplay = (x.Debit - x.Credit).ToString("N2", CultureInfo.CurrentCulture)
            }).ToList();            await Dispatcher.InvokeAsync(() =>
            {
                _journalRows.Clear();
                foreach (var item in rows)
                    _journalRows.Add(item);
            }).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the local calendar date for a stored instant. Unspecified values are treated as
        /// UTC; for example, 23:00 UTC in a zone two hours ahead becomes 01:00 the next day, and
        /// that is the date kept.
        /// </summary>
        private static DateTime ToLocalCalendarDate(DateTime value)
        {
            var utc = value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            };
            // .Date drops the time, so the matcher and the duplicate keys compare whole days only.
            return utc.ToLocalTime().Date;
        }

        private void BtnAddLine_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBankAccountId is null)
            {
                StatusText.Text = "Select a bank account first.";
                return;
            }

            var dlg = new AddStatementLineDialog
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            if (dlg.ShowDialog() == true)
            {
                // The save is started without awaiting it; SaveNewStatementLineAsync catches its
                // own exceptions and reports them through the status text.
                _ = SaveNewStatementLineAsync(dlg.Result);
            }
        }

        private async Task SaveNewStatementLineAsync(NewStatementLine line)
        {
            try
            {
                await using var db = CreateDbContext();
                // A blank reference is stored as null rather than as whitespace; new lines always
                // start unreconciled.
                var entity = new BankStatementLineEntity
                {
                    Id = Guid.NewGuid(),
                    BankAccountId = _currentBankAccountId!.Value,
                    StatementDate = line.Date,
                    Description = line.Description,
                    Amount = line.Amount,
                    Reference = string.IsNullOrWhiteSpace(line.Reference) ? null : line.Reference,
                    IsReconciled = false,
                    CreatedUtc = DateTime.UtcNow
                };

                db.BankStatementLines.Add(entity);
                await db.SaveChangesAsync().ConfigureAwait(true);

                // The statement grid is reloaded from the database instead of adding the row
                // locally, so the new line lands in its sorted position.
                await LoadStatementLinesAsync().ConfigureAwait(true);
                UpdateSummaryOnUi();

                SetStatusOnUi("Statement line added.");
            }
            catch (Exception ex)
            {
                SetStatusOnUi("Save failed: " + ex.Message);
            }
        }

        private void StatementGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The hint is refreshed before the early returns, so it also updates when the
            // statement selection is cleared.
            UpdateMatchSelectionHint();

            if (StatementGrid.SelectedItem is not StatementLineRow statLine)
                return;

            // Don't overwrite a manual multi-select with a single suggestion.
            if (JournalGrid.SelectedItems.Count > 1)
                return;

            // A suggestion replaces the journal selection only when zero or one journal row is
            // selected, which keeps a deliberate Ctrl+click set intact.
            var suggested = FindSuggestedJournalLine(statLine);
            if (suggested is not null)
                JournalGrid.SelectedItem = suggested;
        }

        private void JournalGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMatchSelectionHint();
        }

        private void UpdateMatchSelectionHint()
        {
            if (StatementGrid.SelectedItem is not StatementLineRow statLine)
            {
                TxtMatchHint.Text =
                    "Multi-match: Ctrl+click journals that add up to the statement amount (e.g. R1200 EFT → clients 1+2+3).";
                return;
            }

            // Works out whether the selected journals add up to the selected statement amount and
            // shows the result as a hint.
            var selected = JournalGrid.SelectedItems.OfType<JournalLineRow>().ToList();
            if (selected.Count == 0)
            {
                TxtMatchHint.Text = $"Statement {statLine.Amount:N2}. Select journal(s) with Ctrl+click — total must equal this amount.";
                return;
            }

            var sum = selected.Sum(x => x.Amount);
            var diff = sum - statLine.Amount;
            // Totals count as equal when they differ by less than one cent. For example, a
            // statement of 1200 with journals of 400, 400 and 400 gives a difference of 0 and is
            // ready to match, while 400 and 400 show a difference of -400.
            var ok = Math.Abs(diff) < 0.01m;
            TxtMatchHint.Text = ok
                ? $"Ready to match: statement {statLine.Amount:N2} = {selected.Count} journal(s) {sum:N2}."
                : $"Selected {selected.Count} journal(s) = {sum:N2}; statement = {statLine.Amount:N2}; difference {diff:N2}.";
        }

        /// <summary>
        /// Asks the matcher for the best candidate among the loaded journal rows within the current
        /// day tolerance and maps the answer back to a grid row.
        /// </summary>
        private JournalLineRow? FindSuggestedJournalLine(StatementLineRow statLine)
        {
            var candidates = BuildJournalCandidates();
            var suggestion = _matcher.SuggestBestMatch(
                statLine.StatementDate,
                statLine.Amount,
                statLine.Reference,
                statLine.Description,
                candidates,
                GetMatchToleranceDays());

            if (suggestion is null)
                return null;

            // The lookup uses JournalEntryId, so when an entry has several lines in the grid, the
            // first of them is the one selected.
            return _journalRows.FirstOrDefault(x => x.JournalEntryId == suggestion.JournalEntryId);
        }

        /// <summary>
        /// Takes a snapshot of the current journal rows as matcher candidates; it reflects only the
        /// most recent journal load.
        /// </summary>
        private IReadOnlyList<BankReconciliationJournalCandidateDto> BuildJournalCandidates()
        {
            return _journalRows
                .Select(x => new BankReconciliationJournalCandidateDto(
                    x.JournalEntryId,
                    x.EntryDate,
                    x.Reference,
                    x.Description,
                    x.Amount))
                .ToList();
        }

        /// <summary>
        /// Reads the day tolerance from the text box using invariant integer parsing.
        /// </summary>
        private int GetMatchToleranceDays()
        {
            if (!int.TryParse(
                    (TxtMatchToleranceDays.Text ?? string.Empty).Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var days))
            {
                // A blank or non-numeric value falls back to 7 days.
                days = 7;
            }

            // The result is always kept between 0 and 45; for example, an entry of 60 becomes 45
            // and -3 becomes 0.
            return Math.Clamp(days, 0, 45);
        }

        /// <summary>
        /// The import runs these steps in order: pick a preset, gather the existing lines and
        /// duplicate keys, reload the journals, parse the file, dedupe card settlements, preview,
        /// save, reload both grids and report counts.
        /// </summary>
        private async void BtnImportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_currentBankAccountId is null)
            {
                StatusText.Text = "Select a bank account first.";
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Import Bank Statement (CSV or Capitec PDF)",
                Filter =
                    "Bank statements (*.csv;*.pdf)|*.csv;*.pdf|CSV files (*.csv)|*.csv|PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                var item = CmbBankAccount.SelectedItem as BankAccountItem;
                // The preset is guessed from the bank name of the selected account, and "AUTO" is
                // used when no preset matches.
                var suggestedPreset = BankStatementImportPresets.ResolvePresetKeyFromBankName(item?.BankName)
                                      ?? "AUTO";

                var existingLines = await LoadExistingStatementDescriptorsAsync().ConfigureAwait(true);
                // Duplicate keys from lines already stored are compared ignoring case; the same
                // keys mark duplicates in the preview and let ImportStatementLinesAsync skip them.
                var existingKeys = existingLines
                    .Select(x => BankReconciliationMatcher.BuildDuplicateKey(x.Date, x.Amount, x.Description, x.Reference))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The tolerance is read once here, so editing the text box while the preview is
                // open does not change the suggestions in that preview.
                var toleranceDays = GetMatchToleranceDays();

                // The journals are reloaded before parsing so that the preview suggestions and the
                // auto-match are based on unmatched entries that are current.
                await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);

                string? csvContentForReparse = null;
                // The file extension alone decides between the PDF path and the CSV path.
                var isPdf = dialog.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

                RetailERP.Application.Dtos.Accounting.BankStatementCsvParseResultDto parsed;
                if (isPdf)
                {
                    var pdfBytes = await File.ReadAllBytesAsync(dialog.FileName).ConfigureAwait(true);
                    parsed = _pdfParser.Execute(pdfBytes);
                }
                else
                {
                    // The CSV text is kept so the preview can re-parse it with another preset; for
                    // PDFs it stays null, and re-parsing is switched off through the last
                    // constructor argument.
                    csvContentForReparse = await File.ReadAllTextAsync(dialog.FileName).ConfigureAwait(true);
                    parsed = _csvParser.Execute(csvContentForReparse, suggestedPreset);
                }

                // Card-settlement duplicates of lines already stored are removed from the first
                // parse, so the first preview the user sees is already deduped.
                parsed = BankStatementSettlementDeduper.Apply(parsed,
                    existingLines.Select(x => (x.Date, x.Amount, x.Description)));

                // The callback applies the same deduping and then builds the preview rows each
                // time the preview re-parses, so every preset the user tries shows deduped lines
                // with their duplicate flags and suggestions.
                var preview = new BankStatementImportPreviewDialog(
                    csvContentForReparse,
                    _csvParser,
                    parsed,
                    isPdf ? "CAPITEC_PDF" : suggestedPreset,
                    p => BuildImportPreviewRows(BankStatementSettlementDeduper.Apply(p,
                        existingLines.Select(x => (x.Date, x.Amount, x.Description))),
                        existingKeys,
                        toleranceDays),
                    !isPdf)
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                if (preview.ShowDialog() != true)
                {
                    StatusText.Text = "Import cancelled.";
                    return;
                }

                // The deduper is applied again to the preview's final parse result, because that
                // result may be a fresh re-parse and not one of the lists deduped above.
                parsed = BankStatementSettlementDeduper.Apply(preview.CurrentParseResult,
                    existingLines.Select(x => (x.Date, x.Amount, x.Description)));

                if (parsed.Lines.Count == 0)
                {
                    // At most eight parser errors are shown so the message box stays readable.
                    var message = parsed.Errors.Count > 0
                        ? string.Join(Environment.NewLine, parsed.Errors.Take(8))
                        : "No importable lines were found.";
                    MessageBox.Show(this, message, "Import Bank Statement", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The stored keys and existing lines let the import skip duplicates, and the
                // preview's checkbox decides whether auto-matching runs after the lines are saved.
                var result = await ImportStatementLinesAsync(
                    parsed.Lines,
                    existingKeys,
                    existingLines,
                    preview.AutoMatchAfterImport).ConfigureAwait(true);

                // Both grids are reloaded because the import may have added statement lines and,
                // through auto-matching, taken journal entries out of the unmatched list.
                await LoadStatementLinesAsync().ConfigureAwait(true);
                await LoadUnmatchedJournalEntriesAsync().ConfigureAwait(true);
                UpdateSummary();

                // The settlement deduper's note, found by its text among the parse errors, is
                // added to the status so the user knows why some lines were dropped.
                var settlementHint = parsed.Errors.FirstOrDefault(x =>
                    x.Contains("duplicate card settlement", StringComparison.OrdinalIgnoreCase));
                StatusText.Text =
                    $"Imported {result.ImportedCount} line(s) using {parsed.AppliedPresetName}, " +
                    $"skipped {result.SkippedDuplicateCount} duplicate(s), auto-matched {result.AutoMatchedCount}." +
                    (string.IsNullOrWhiteSpace(settlementHint) ? string.Empty : " " + settlementHint);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Import failed: " + ex.Message;
                MessageBox.Show(this, ex.Message, "Import Bank Statement", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds one preview row per parsed line, marking lines whose duplicate key already exists
        /// and attaching the matcher's best journal reference and its day gap, if there is one.
        /// </summary>
        private List<ImportPreviewRow> BuildImportPreviewRows(
            RetailERP.Application.Dtos.Accounting.BankStatementCsvParseResultDto parsed,
            HashSet<string> existingKeys,
            int toleranceDays)
        {
            // The candidates are built once per call rather than once per line; they all come from
            // the journal rows loaded before the preview opened.
            var candidates = BuildJournalCandidates();
            return parsed.Lines.Select(line =>
            {
                var key = BankReconciliationMatcher.BuildDuplicateKey(
                    line.StatementDate,
                    line.Amount,
                    line.Description,
                    line.Reference);
                // A line that is flagged as a duplicate still gets a match suggestion; the flag
                // only records that its key is already in the database.
                var isDuplicate = existingKeys.Contains(key);
                var suggestion = _matcher.SuggestBestMatch(
                    line.StatementDate,
                    line.Amount,
                    line.Reference,
                    line.Description,
                    candidates,
                    toleranceDays);

                // SourceRowNumber lets the preview point back to the row of the file that each
                // line came from.
                return new ImportPreviewRow
                {
                    SourceRowNumber = line.SourceRowNumber,
                    StatementDate = line.StatementDate,
                    Description = line.Description,
                    Amount = line.Amount,
                    Reference = line.Reference,
                    IsDuplicate = isDuplicate,
                    SuggestedJournalReference = suggestion?.JournalReference,
                    SuggestedJournalDaysDifference = suggestion?.DaysDifference
                };
            }).ToList();
        }
    }
}
