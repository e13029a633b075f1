/*
 * Captures opening debtor and creditor balances (invoices and credits still open from a previous
 * system) for customers or suppliers, and posts each one as its own journal. On load it reads
 * active customers, active suppliers and the current financial period. Lines are built up in an
 * in-memory pending list, which can hold only one party kind at a time. Posting calls
 * PostTakeOnDocument for each line, and reversing calls ReverseTakeOnDocument. After loading,
 * switching kind, changing tab, posting or reversing, a fresh scope rebuilds the suspense balance
 * on account 3900 and the grid of posted take-on journals, found by reference prefix.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Help;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class TakeOnBalancesWindow : Window
{
    /// <summary>
    /// Lines captured but not yet posted; the grid binds to it, and every add or remove
    /// recalculates the totals through CollectionChanged.
    /// </summary>
    private readonly ObservableCollection<PendingLine> _pending = new();
    /// <summary>
    /// Filled by LoadAsync; used as the party combo source and to put names on posted rows.
    /// </summary>
    private List<PartyOption> _customers = [];
    private List<PartyOption> _suppliers = [];
    /// <summary>
    /// Null when there is no current period; posting then skips its date-range check.
    /// </summary>
    private FinancialPeriodDto? _currentPeriod;
    /// <summary>
    /// Set while Kind_Checked puts the radio buttons back, so the Checked events those assignments
    /// raise return at once.
    /// </summary>
    private bool _revertingKind;

    /// <summary>
    /// The data load waits for Loaded, so the handlers that check IsLoaded ignore events raised
    /// while the XAML is being built.
    /// </summary>
    public TakeOnBalancesWindow()
    {
        InitializeComponent();
        HelpContextHelper.Attach(this, "basics-opening-balances");
        DgLines.ItemsSource = _pending;
        _pending.CollectionChanged += (_, _) => UpdateTotals();
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Anything other than Suppliers being checked counts as Customer, including both buttons
    /// unchecked.
    /// </summary>
    private TakeOnPartyKind SelectedKind => RbSuppliers.IsChecked == true ? TakeOnPartyKind.Supplier : TakeOnPartyKind.Customer;

    /// <summary>
    /// Uses one scope for the whole load; on any exception it shows the message, and the party
    /// lists keep whatever they held before.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RetailErpDbContext>();
            var accountingRepository = scope.ServiceProvider.GetRequiredService<IAccountingRepository>();

            // Only active parties, ordered by code; the anonymous projection runs in the query and
            // the records are built in memory afterwards.
            _customers = (await db.Customers.AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CustomerCode)
                .Select(c => new { c.Id, c.CustomerCode, c.DisplayName })
                .ToListAsync())
                .Select(c => new PartyOption(c.Id, c.CustomerCode, c.DisplayName))
                .ToList();
            _suppliers = (await db.Suppliers.AsNoTracking()
                .Where(s => s.IsActive)
                .OrderBy(s => s.SupplierCode)
                .Select(s => new { s.Id, s.SupplierCode, s.DisplayName })
                .ToListAsync())
                .Select(s => new PartyOption(s.Id, s.SupplierCode, s.DisplayName))
                .ToList();

            _currentPeriod = await accountingRepository.GetCurrentFinancialPeriodAsync();
            TxtPeriodInfo.Text = _currentPeriod is null
                ? "No current financial period — complete Company Setup first."
                : $"Must fall in the current period: {_currentPeriod.StartDate:dd MMM yyyy} – {_currentPeriod.EndDate:dd MMM yyyy} "
                + $"(FY {_currentPeriod.FinancialYear} period {_currentPeriod.PeriodNumber}). Use the same date as your Opening Balances journal.";

            // Runs before the refresh because the refresh reads SelectedKind and the party lists
            // to label posted rows.
            ApplyKind();
            await RefreshSuspenseAndPostedAsync(db);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not load take-on data:\n\n" + ex.Message,
                "Debtor / Creditor Take-On", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Clears both the selected party and the typed text, so a party of the other kind cannot carry
    /// over into the next line.
    /// </summary>
    private void ApplyKind()
    {
        var customer = SelectedKind == TakeOnPartyKind.Customer;
        LblParty.Text = customer ? "Customer:" : "Supplier:";
        CboParty.ItemsSource = customer ? _customers : _suppliers;
        CboParty.SelectedItem = null;
        CboParty.Text = string.Empty;
        // Index 0 is always the invoice and index 1 the credit on both sides; SelectedIsCredit
        // depends on this order even though the wording differs.
        CboDocType.ItemsSource = customer
            ? new[] { "Invoice — customer owes us", "Credit — we owe the customer" }
            : new[] { "Invoice — we owe the supplier", "Credit — supplier owes us" };
        CboDocType.SelectedIndex = 0;
    }

    /// <summary>
    /// Index 1 is the credit entry in both lists that ApplyKind sets.
    /// </summary>
    private bool SelectedIsCredit => CboDocType.SelectedIndex == 1;

    private async void Kind_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _revertingKind)
        {
            return;
        }

        // Switching is blocked while lines exist, so every pending line shares the kind of the
        // first one; the buttons are set back to that kind.
        if (_pending.Count > 0)
        {
            MessageBox.Show(this, "Post or remove the lines already captured before switching between customers and suppliers.",
                "Debtor / Creditor Take-On", MessageBoxButton.OK, MessageBoxImage.Information);
            var revert = _pending[0].Kind == TakeOnPartyKind.Customer;
            _revertingKind = true;
            RbCustomers.IsChecked = revert;
            RbSuppliers.IsChecked = !revert;
            _revertingKind = false;

            return;
        }

        ApplyKind();
        // Uses a new scope for each refresh, so no DbContext is reused across events.
        using var scope = App.Services.CreateScope();
        await RefreshSuspenseAndPostedAsync(scope.ServiceProvider.GetRequiredService<RetailErpDbContext>());
    }

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from child combo boxes and grids, so only events raised
        // by Tabs itself are handled.
        if (!IsLoaded || !ReferenceEquals(e.Source, Tabs))
        {
            return;
        }

        // Tab index 1 is the posted list: only Reverse applies there, and Remove and Post apply
        // only to pending lines.
        var onPosted = Tabs.SelectedIndex == 1;
        BtnReverse.Visibility = onPosted ? Visibility.Visible : Visibility.Collapsed;
        BtnRemove.Visibility = onPosted ? Visibility.Collapsed : Visibility.Visible;
        BtnPost.Visibility = onPosted ? Visibility.Collapsed : Visibility.Visible;
        using var scope = App.Services.CreateScope();
        await RefreshSuspenseAndPostedAsync(scope.ServiceProvider.GetRequiredService<RetailErpDbContext>());
    }

    private void BtnAdd_Click(object sender, RoutedEventArgs e)
    {
        // Uses the selected item, or else matches the typed text, ignoring case, against a party's
        // code or its "Code — Name" display; typing "c001" finds code "C001".
        var party = CboParty.SelectedItem as PartyOption
            ?? (CboParty.ItemsSource as IEnumerable<PartyOption>)?.FirstOrDefault(p =>
                string.Equals(p.Code, CboParty.Text?.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Display, CboParty.Text?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (party is null)
        {
            Warn("Select a " + (SelectedKind == TakeOnPartyKind.Customer ? "customer" : "supplier") + " from the list. Add missing customers / suppliers under Master Data first.");
            return;
        }

        var isCredit = SelectedIsCredit;
        var balanceKind = isCredit ? "credit" : "invoice";
        var docNo = TakeOnDocuments.NormalizeDocumentNumber(TxtDocNo.Text);
        // A number that is empty after normalising is rejected.
        if (docNo.Length == 0)
        {
            Warn(isCredit
                ? "Enter the reference of the credit in the previous system (credit note or receipt number)."
                : "Enter the invoice number from the previous system.");
            return;
        }

        if (DpDocDate.SelectedDate is not { } docDate)
        {
            Warn("Enter the original " + balanceKind + " date.");
            return;
        }

        // Tries the current culture first, then falls back to the invariant culture when that
        // fails.
        if (!decimal.TryParse(TxtAmount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount)
            && !decimal.TryParse(TxtAmount.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
        {
            Warn(isCredit ? "Enter the credit balance amount." : "Enter the amount still owing on this invoice.");
            return;
        }

        // Rounds to cents before the sign check, so 0.004 becomes 0.00 and is rejected, while
        // 10.005 becomes 10.01.
        amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0)
        {
            Warn("Enter the amount as a positive number. For a credit balance choose the Credit line type instead of a minus sign.");
            return;
        }

        // A duplicate is the same party, number and type; one number may appear once as an invoice
        // and once as a credit.
        if (_pending.Any(p => p.PartyId == party.Id && p.DocumentNumber == docNo && p.IsCredit == isCredit))
        {
            Warn($"Take-on {balanceKind} {docNo} for {party.Code} is already in the list.");
            return;
        }

        // The time part of the document date is dropped; the party and date fields stay filled for
        // quick entry of the next line.
        _pending.Add(new PendingLine(SelectedKind, party.Id, party.Code, party.Name, docNo, docDate.Date, amount, isCredit));
        TxtDocNo.Text = string.Empty;
        TxtAmount.Text = string.Empty;
        TxtDocNo.Focus();
    }

    private void BtnRemove_Click(object sender, RoutedEventArgs e)
    {
        if (DgLines.SelectedItem is PendingLine line)
        {
            _pending.Remove(line);
        }
    }

    private async void BtnPost_Click(object sender, RoutedEventArgs e)
    {
        if (_pending.Count == 0)
        {
            Warn("Add at least one take-on line first.");
            return;
        }

        if (DpPostingDate.SelectedDate is not { } postingDate)
        {
            Warn("Select the take-on posting date (the same date as your Opening Balances journal).");
            return;
        }

        // The range check covers the start and end dates and is skipped when no current period was
        // loaded.
        if (_currentPeriod is not null
            && (postingDate.Date < _currentPeriod.StartDate.Date || postingDate.Date > _currentPeriod.EndDate.Date))
        {
            Warn($"The posting date must fall in the current financial period "
                + $"({_currentPeriod.StartDate:dd MMM yyyy} – {_currentPeriod.EndDate:dd MMM yyyy}).");
            return;
        }

        // A document dated on the posting date itself is allowed; only later dates are rejected.
        var futureLine = _pending.FirstOrDefault(p => p.DocumentDate.Date > postingDate.Date);
        if (futureLine is not null)
        {
            Warn($"{futureLine.TypeText} {futureLine.DocumentNumber} ({futureLine.PartyCode}) is dated after the posting date. "
                + "Take-on is only for documents from before cut-over; capture later transactions normally.");
            return;
        }

        // For example, invoices of 1000 and 250 and a credit of 100 give "2 invoice(s) and 1
        // credit(s), net R 1,150.00".
        var invoices = _pending.Count(p => !p.IsCredit);
        var credits = _pending.Count - invoices;
        var net = _pending.Sum(p => p.SignedAmount);
        if (MessageBox.Show(this,
                $"Post {invoices} take-on invoice(s) and {credits} credit(s), net R {net:N2}, on {postingDate:dd MMM yyyy}?\n\n"
                + "Each line becomes a separate journal. Posted take-on lines cannot be edited or deleted; a mistake is "
                + "reversed here and captured again, and must be explained to your accountant.",
                "Confirm Take-On", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // Disables the whole window while the loop runs, so nothing can be added, removed or
        // posted twice.
        IsEnabled = false;
        var posted = 0;
        try
        {
            using var scope = App.Services.CreateScope();
            var useCase = scope.ServiceProvider.GetRequiredService<PostTakeOnDocument>();
            // Loops over a snapshot because each line is removed from _pending inside the loop; a
            // line is removed only after its own call returns.
            foreach (var line in _pending.ToList())
            {
                await useCase.ExecuteAsync(new TakeOnDocumentRequest(
                    line.Kind, line.PartyId, line.PartyCode, line.PartyName,
                    line.DocumentNumber, line.DocumentDate, line.Amount, postingDate.Date, line.IsCredit));
                // Lines posted before a failure are already gone from the list, so the error path
                // leaves exactly the unposted ones.
                _pending.Remove(line);
                posted++;
            }

            MessageBox.Show(this, $"{posted} take-on line(s) posted.", "Debtor / Creditor Take-On",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"{posted} line(s) posted before an error stopped the run. The remaining lines are still in the list.\n\n{ex.Message}",
                "Debtor / Creditor Take-On", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs after success or failure, so the suspense balance and posted grid show whatever
            // actually reached the ledger.
            IsEnabled = true;
            using var scope = App.Services.CreateScope();
            await RefreshSuspenseAndPostedAsync(scope.ServiceProvider.GetRequiredService<RetailErpDbContext>());
        }
    }

    /// <summary>
    /// Reads from the database only; pending lines do not affect either the suspense figure or the
    /// posted grid.
    /// </summary>
    private async Task RefreshSuspenseAndPostedAsync(RetailErpDbContext db)
    {
        // Suspense running balance — posted take-ons only (not the session list).
        var suspenseId = await db.Accounts.AsNoTracking()
            .Where(a => a.Code == "3900")
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync();
        // Stays 0 when no account has code 3900, which then shows as cleared.
        var balance = 0m;
        if (suspenseId is not null)
        {
            // Grouping on a constant gets both sums in one query; with no lines the result is null
            // and both totals count as 0.
            var totals = await db.Set<JournalEntryLineEntity>().AsNoTracking()
                .Where(l => l.AccountId == suspenseId.Value)
                .GroupBy(_ => 1)
                .Select(g => new { Debit = g.Sum(x => x.Debit), Credit = g.Sum(x => x.Credit) })
                .FirstOrDefaultAsync();
            // Debits minus credits, so a positive balance is shown as Dr and a negative one as Cr.
            balance = (totals?.Debit ?? 0) - (totals?.Credit ?? 0);
        }

        // Any amount under half a cent counts as zero.
        if (Math.Abs(balance) < 0.005m)
        {
            TxtSuspense.Text = "0.00 — cleared";
            TxtSuspense.Foreground = System.Windows.Media.Brushes.Green;
        }
        else
        {
            TxtSuspense.Text = $"R {Math.Abs(balance):N2} {(balance > 0 ? "Dr" : "Cr")} — not yet cleared";
            TxtSuspense.Foreground = System.Windows.Media.Brushes.DarkRed;
        }

        // Posted take-ons (active and reversed).
        var customerSide = SelectedKind == TakeOnPartyKind.Customer;
        // The prefix follows the selected kind, so the posted grid lists only the side currently
        // chosen.
        var prefix = customerSide ? "TAKEON|CUS:" : "TAKEON|SUP:";

        var journalRows = await db.JournalEntries.AsNoTracking()
            .Where(j => j.Reference!.StartsWith(prefix))
            .OrderBy(j => j.JournalNumber)
            .Select(j => new
            {
                j.Id,
                j.JournalNumber,
                j.EntryDateUtc,
                j.Reference,
                j.TotalDebit
            })
            .ToListAsync();

        var reversalPrefix = TakeOnDocuments.ToReversalFilter(prefix);
        var reversals = await db.JournalEntries.AsNoTracking()
            .Where(j => j.Reference!.StartsWith(reversalPrefix))
            .Select(j => new { j.JournalNumber, j.Reference })
            .ToListAsync();

        // Maps each document id to the journal number of the first reversal for it; grouping first
        // stops ToDictionary from throwing when two reversals share an id.
        var reversalOriginal = reversals
            .GroupBy(r => TakeOnDocuments.DocumentId(r.Reference!))
            .ToDictionary(g => g.Key, g => g.First().JournalNumber);

        var rows = new List<PostedLine>(journalRows.Count);
        foreach (var journal in journalRows)
        {
            // References that do not parse are left out of the grid.
            if (!TakeOnDocuments.TryParse(journal.Reference, out var partyKey, out var documentNumber, out var date, out var isCredit))
            {
                continue;
            }

            var reversed = reversalOriginal.TryGetValue(TakeOnDocuments.DocumentId(journal.Reference!), out _);
            // Customer references carry a Guid matched by Id, while supplier references carry a
            // code matched ignoring case; with no match the raw key is shown and the name is left
            // empty.
            var party = customerSide
                ? (Guid.TryParse(partyKey, out var customerId) ? _customers.FirstOrDefault(c => c.Id == customerId) : null)
                : _suppliers.FirstOrDefault(s => string.Equals(s.Code, partyKey, StringComparison.OrdinalIgnoreCase));
            // The amount comes from the journal's total debit, and the document date falls back to
            // the entry date when the reference has none.
            rows.Add(new PostedLine(journal.Id, reversed,
                reversed ? $"Reversed ({reversalOriginal[TakeOnDocuments.DocumentId(journal.Reference!)]})" : "Posted", journal.JournalNumber, journal.EntryDateUtc.Date,
                party?.Code ?? partyKey, party?.Name ?? string.Empty, documentNumber,
                (date ?? journal.EntryDateUtc).Date, journal.TotalDebit, isCredit));
        }

        // Replaces the grid source on each refresh rather than updating rows in place.
        DgPosted.ItemsSource = rows;
    }

    private async void BtnReverse_Click(object sender, RoutedEventArgs e)
    {
        if (DgPosted.SelectedItem is not PostedLine line)
        {
            Warn("Select a posted take-on line first.");
            return;
        }

        if (line.IsReversed)
        {
            Warn($"Take-on {line.KindText} {line.DocumentNumber} has already been reversed.");
            return;
        }

        // Reuses the take-on posting date picker; unlike posting, there is no client-side period
        // check here.
        if (DpPostingDate.SelectedDate is not { } postingDate)
        {
            Warn("Select the posting date for the reversal (it must fall in the current financial period).");
            return;
        }

        if (MessageBox.Show(this,
                $"Reverse take-on {line.KindText} {line.DocumentNumber} for {line.PartyCode} (R {line.Amount:N2}) on {postingDate:dd MMM yyyy}?\n\n"
                + "An opposite journal is posted; the original stays in the ledger and audit trail. "
                + "Capture the correct line afterwards with a new number (for example add \"A\" to the old number).",
                "Reverse Take-On", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        IsEnabled = false;
        try
        {
            using var scope = App.Services.CreateScope();
            // Reverses by the journal id held on the selected posted row.
            await scope.ServiceProvider.GetRequiredService<ReverseTakeOnDocument>()
                .ExecuteAsync(line.JournalId, postingDate.Date);
            MessageBox.Show(this, $"Take-on {line.KindText} {line.DocumentNumber} reversed.", "Reverse Take-On",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Reverse Take-On", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enables and refreshes even after a failure, so the row's Reversed status reflects
            // the ledger.
            IsEnabled = true;
            using var scope = App.Services.CreateScope();
            await RefreshSuspenseAndPostedAsync(scope.ServiceProvider.GetRequiredService<RetailErpDbContext>());
        }
    }

    /// <summary>
    /// The net total signs credits negative, matching the net amount shown when posting.
    /// </summary>
    private void UpdateTotals()
    {
        TxtLineCount.Text = _pending.Count.ToString(CultureInfo.InvariantCulture);
        TxtLineTotal.Text = _pending.Sum(p => p.SignedAmount).ToString("N2", CultureInfo.CurrentCulture);
    }

    private void Warn(string message) =>
        MessageBox.Show(this, message, "Debtor / Creditor Take-On", MessageBoxButton.OK, MessageBoxImage.Warning);

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Display is also what BtnAdd compares typed text against.
    /// </summary>
    private sealed record PartyOption(Guid Id, string Code, string Name)
    {
        public string Display => $"{Code} — {Name}";
    }

    /// <summary>A captured take-on invoice or credit waiting to be posted.</summary>
    private sealed record PendingLine(TakeOnPartyKind Kind, Guid PartyId, string PartyCode, string PartyName,
        string DocumentNumber, DateTime DocumentDate, decimal Amount, bool IsCredit)
    {
        /// <summary>
        /// Used to name the offending line in the future-date warning.
        /// </summary>
        public string TypeText => IsCredit ? "Credit" : "Invoice";

        /// <summary>Signed for the list's net total: invoices add, credits subtract.</summary>
        public decimal SignedAmount => IsCredit ? -Amount : Amount;
    }

    /// <summary>A posted take-on journal, active or reversed.</summary>
    private sealed record PostedLine(Guid JournalId, bool IsReversed, string Status, string JournalNumber, DateTime PostedDate,
        string PartyCode, string PartyName, string DocumentNumber, DateTime DocumentDate, decimal Amount, bool IsCredit)
    {
        public string TypeText => IsCredit ? "Credit" : "Invoice";

        /// <summary>
        /// Lower-case form for use mid-sentence in warnings and confirmations; TypeText is the
        /// capitalised form.
        /// </summary>
        public string KindText => IsCredit ? "credit" : "invoice";
    }
}
