/*
 * Shows proforma invoices from the database in a grid that can be searched, and from it converts a
 * quotation into a new proforma, opens a proforma in the invoice window, prints, emails or deletes
 * one. Each operation opens its own short-lived database context through CreateDb. RefreshAsync
 * reloads every row into _rows, and ApplyFilter then sets the grid's source to either that
 * collection or a filtered copy of it. Every action that changes data calls RefreshAsync after
 * saving, so the grid reflects the database. The action handlers catch all exceptions and show the
 * full exception text in a message box.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.Shared;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class ProformaInvoiceWindow : Window
{
    /// <summary>
    /// Resolved once from App.Services in the constructor and used by the permission prompts.
    /// </summary>
    private readonly PermissionEvaluator _permissionEvaluator;
    /// <summary>
    /// Holds every row from the last refresh. Filtering never removes items from it and only
    /// changes which list the grid is bound to.
    /// </summary>
    private readonly ObservableCollection<ProformaRow> _rows = new();

    public ProformaInvoiceWindow()
    {
        InitializeComponent();
        HelpContextHelper.Attach(this, "sales-proforma");
        // Bound before the first load, because RefreshAsync clears and refills this same instance
        // instead of replacing it.
        GridProformas.ItemsSource = _rows;
        _permissionEvaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        // The first load runs when the window is Loaded. Its errors are caught here and shown so
        // that a failure inside the async lambda is reported in a dialog.
        Loaded += async (_, _) =>
        {
            try
            {
                await RefreshAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "Proforma Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
    }

    private UserContext CurrentUser => CurrentUserSession.Current;

    /// <summary>
    /// The role name is trimmed and compared without regard to case. A null role gives null ==
    /// true, which is false.
    /// </summary>
    private bool IsAdministrator() =>
        CurrentUser.RoleName?.Trim().Equals("Administrator", StringComparison.OrdinalIgnoreCase) == true;

    private bool EnsureListAccess() =>
        PermissionPrompt.EnsureAny(_permissionEvaluator, CurrentUser, "Proforma Invoice", "You do not have permission to list proforma invoices.", this,
            "sales.list_orders",
            "sales.enter_order",
            "sales.amend_order",
            "sales.order_analysis");

    /// <summary>
    /// The convert buttons check these permission codes before any database work starts.
    /// </summary>
    private bool EnsureConvertAccess() =>
        PermissionPrompt.EnsureAny(_permissionEvaluator, CurrentUser, "Convert Proforma", "You do not have permission to convert quotations or proformas.", this,
            "sales.enter_order",
            "sales.amend_order",
            "sales.list_orders",
            "sales.order_analysis");

    /// <summary>
    /// Resolved again on every call, from the application base directory with a null first
    /// argument.
    /// </summary>
    private static string ResolveConnectionString() => RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    /// <summary>
    /// A new context for each operation, so no tracked entities carry over between actions.
    /// </summary>
    private static RetailErpDbContext CreateDb() =>
        new(new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options);

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Proforma Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads every proforma newest first without change tracking and projects only the columns the
    /// grid needs.
    /// </summary>
    private async Task RefreshAsync()
    {
        await using var db = CreateDb();

        var rows = await db.ProformaInvoices
            .AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc)
            .Select(x => new
            {
                x.Id,
                x.ProformaNumber,
                x.CreatedUtc,
                x.CustomerCode,
                x.CustomerName,
                x.Reference,
                x.GrandTotal,
                x.Status
            })
            .ToListAsync()
            .ConfigureAwait(true);

        _rows.Clear();
        foreach (var x in rows)
        {
            // CreatedUtc is treated as UTC, which matches the DateTime.UtcNow that
            // ConvertFromQuotationAsync stores. For example, 20 hours gives "Today" and 1.5 days
            // gives "1d", because the whole days are truncated.
            var age = DateTime.UtcNow - x.CreatedUtc;
            var ageText = age.TotalDays < 1 ? "Today" : $"{(int)age.TotalDays}d";
            // Null text fields become empty strings and are trimmed and upper-cased, so the
            // filter's Contains calls get real strings. CanDelete mirrors the delete rules: Open
            // and at least 7 days old, and exactly 7 days counts.
            _rows.Add(new ProformaRow
            {
                Id = x.Id,
                ProformaNumber = x.ProformaNumber,
                DateText = x.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                CustomerCode = x.CustomerCode?.Trim().ToUpperInvariant() ?? string.Empty,
                CustomerName = x.CustomerName?.Trim().ToUpperInvariant() ?? string.Empty,
                Reference = x.Reference?.Trim().ToUpperInvariant() ?? string.Empty,
                GrandTotal = x.GrandTotal,
                Status = x.Status,
                AgeText = ageText,
                CreatedUtc = x.CreatedUtc,
                CanDelete = string.Equals(x.Status, "Open", StringComparison.OrdinalIgnoreCase) && age >= TimeSpan.FromDays(7)
            });
        }

        // Applies the current search text again so an active filter survives a refresh.
        ApplyFilter();
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// When the term is empty the grid is bound to the live collection. Otherwise it gets a
    /// snapshot list that matches the term in any of five text columns, ignoring case, and the
    /// snapshot only changes when this runs again.
    /// </summary>
    private void ApplyFilter()
    {
        var term = (TxtSearch.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(term))
        {
            GridProformas.ItemsSource = _rows;
            return;
        }

        GridProformas.ItemsSource = _rows.Where(r =>
            r.ProformaNumber.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            r.CustomerCode.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            r.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            r.Reference.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            r.Status.Contains(term, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Both possible grid sources hold the same ProformaRow instances, so the cast works whether or
    /// not a filter is active.
    /// </summary>
    private ProformaRow? SelectedRow => GridProformas.SelectedItem as ProformaRow;

    private async void BtnConvertFromQuotation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsureConvertAccess()) return;
            await ConvertFromQuotationAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Convert Quotation to Proforma", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Opens the quotation picker and creates a proforma (same as Convert Quotation).</summary>
    public Task StartConvertFromQuotationAsync() => ConvertFromQuotationAsync();

    /// <summary>
    /// Lists quotations that can be converted and lets the user pick one. It then builds a proforma
    /// from that quotation, marks the quotation Converted, saves both, refreshes and selects the
    /// new row.
    /// </summary>
    private async Task ConvertFromQuotationAsync()
    {
        await using var db = CreateDb();

        // Only statuses spelled exactly Open, Partial or Expired are offered, and at most the 500
        // newest.
        var candidates = await db.Quotations.AsNoTracking()
            .Where(x => x.Status == "Open" || x.Status == "Partial" || x.Status == "Expired")
            .OrderByDescending(x => x.CreatedUtc)
            .Take(500)
            .Select(x => new
            {
                x.Id,
                x.QuotationNumber,
                x.CreatedUtc,
                x.Status,
                x.CustomerCode,
                x.CustomerName
            })
            .ToListAsync()
            .ConfigureAwait(true);

        if (candidates.Count == 0)
        {
            MessageBox.Show(this, "No open or partial quotations are available to convert.", "Convert Quotation to Proforma", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The picker's Reference column shows "Open" only for Open quotations, and every other
        // status, Expired included, is shown as "Partial".
        var pick = new QuotationResultsDialog(
            candidates.Select(q => new QuotationResultsDialog.QuotationResultRow
            {
                QuotationId = q.Id,
                QuotationNumber = (q.QuotationNumber ?? string.Empty).Trim().ToUpperInvariant(),
                QuotationDateText = q.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CustomerCode = (q.CustomerCode ?? string.Empty).Trim().ToUpperInvariant(),
                CustomerName = (q.CustomerName ?? string.Empty).Trim().ToUpperInvariant(),
                Reference = string.Equals(q.Status, "Open", StringComparison.OrdinalIgnoreCase) ? "Open" : "Partial"
            }).ToList())
        {
            Title = "Convert Quotation to Proforma"
        };

        pick.Owner = this;
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null) ends
        // the conversion.
        if (pick.ShowDialog() != true)
            return;

        var id = pick.SelectedQuotationId;
        if (id == null)
        {
            MessageBox.Show(this, "Select a saved quotation first.", "Convert Quotation to Proforma", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Loaded again with tracking and its lines, so the status change below is saved by the
        // same SaveChangesAsync as the new proforma.
        var quotation = await db.Quotations
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id)
            .ConfigureAwait(true);

        if (quotation == null)
        {
            MessageBox.Show(this, "The selected quotation was not found.", "Convert Quotation to Proforma", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var companyId = quotation.CompanyId;

        // The number comes from the database sequence through GetNextProformaNumberAsync, which
        // uses this same context.
        var proformaNumber = await GetNextProformaNumberAsync(db).ConfigureAwait(true);

        // The id is created up front so every line can carry ProformaInvoiceId and the new row can
        // be selected again after the refresh.
        var proformaId = Guid.NewGuid();
        // The header copies the quotation's subtotal, tax and grand total as they are. Nothing is
        // recalculated from the copied lines.
        var proforma = new ProformaInvoiceEntity
        {
            Id = proformaId,
            CompanyId = companyId,
            ProformaNumber = proformaNumber,
            CreatedUtc = DateTime.UtcNow,
            SourceQuotationId = quotation.Id,
            QuotationNumber = quotation.QuotationNumber,
            CustomerId = quotation.CustomerId,
            CustomerCode = quotation.CustomerCode,
            CustomerName = quotation.CustomerName,
            Reference = quotation.Reference,
            Currency = quotation.Currency,
            ExchangeRate = quotation.ExchangeRate,
            PriceListCode = quotation.PriceListCode,
            Notes = quotation.Notes,
            RepCode = quotation.RepCode,
            RepName = quotation.RepName,
            Subtotal = quotation.Subtotal,
            TaxTotal = quotation.TaxTotal,
            GrandTotal = quotation.GrandTotal,
            Status = "Open",
            Lines = quotation.Lines.Select(l => new ProformaInvoiceLineEntity
            {
                Id = Guid.NewGuid(),
                ProformaInvoiceId = proformaId,
                CompanyId = companyId,
                ProductId = l.ProductId,
                Sku = l.Sku,
                Description = l.Description,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                LineTotal = l.LineTotal
            }).ToList()
        };

        // The quotation is changed in the same unit of work, so it gets Converted only if the
        // proforma insert saves too.
        quotation.Status = "Converted";

        db.ProformaInvoices.Add(proforma);
        // One SaveChangesAsync writes the new proforma, its lines and the quotation's status
        // together.
        await db.SaveChangesAsync().ConfigureAwait(true);

        TxtStatus.Text = "Converted quotation " + quotation.QuotationNumber + " to proforma " + proformaNumber + ".";
        await RefreshAsync().ConfigureAwait(true);
        // Selects the new proforma if it is in the refreshed rows.
        GridProformas.SelectedItem = _rows.FirstOrDefault(r => r.Id == proformaId);
        MessageBox.Show(this, "Proforma " + proformaNumber + " created from quotation " + quotation.QuotationNumber + ".", "Convert Quotation to Proforma", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The connection is opened explicitly so the raw DbConnection handed to BooksDatabase is open,
    /// and the finally block closes it even if the call fails. A sequence value of 42 becomes
    /// "PF00000042".
    /// </summary>
    private static async Task<string> GetNextProformaNumberAsync(RetailErpDbContext db)
    {
        await db.Database.OpenConnectionAsync().ConfigureAwait(false);
        try
        {
            var next = await BooksDatabase.NextNumberAsync(
                db.Database.GetDbConnection(),
                "ProformaInvoiceNumberSeq").ConfigureAwait(false);

            return "PF" + next.ToString("D8", CultureInfo.InvariantCulture);
        }
        finally
        {
            await db.Database.CloseConnectionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The Open check uses the status cached in the grid row, not a fresh read. The invoice window
    /// is opened without a modal dialog and loaded afterwards.
    /// </summary>
    private async void BtnConvertToInvoice_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!EnsureConvertAccess()) return;

            var row = SelectedRow;
            if (row == null)
            {
                MessageBox.Show(this, "Select a proforma first.", "Convert to Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!string.Equals(row.Status, "Open", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, $"Proforma {row.ProformaNumber} is {row.Status} and cannot be converted again.", "Convert to Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // If this window has no owner, the application's main window owns the invoice window.
            var owner = Owner ?? System.Windows.Application.Current.MainWindow;
            var invoiceWindow = App.InvoiceWindowFactory(owner);
            invoiceWindow.Show();

            await LoadProformaIntoInvoiceWindowAsync(invoiceWindow, row.Id).ConfigureAwait(true);
            TxtStatus.Text = $"Opened Invoice with proforma {row.ProformaNumber}. Accept the invoice to post (no Sales Order required).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Convert to Invoice", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static async Task LoadProformaIntoInvoiceWindowAsync(Window invoiceWindow, Guid proformaId)
    {
        // Awaiting an empty dispatcher call yields once, so work queued ahead of it runs before
        // the visual tree of the window just shown is searched.
        await invoiceWindow.Dispatcher.InvokeAsync(() => { });
        var invoiceView = FindVisualChildByTypeName(invoiceWindow, "InvoiceView");
        if (invoiceView == null)
            throw new InvalidOperationException("InvoiceView was not found in the Invoice window.");

        // The method is found by name through reflection, and non-public instance methods count
        // too. If more than one overload exists, GetMethod throws instead of choosing one.
        var method = invoiceView.GetType().GetMethod("LoadProformaIntoInvoiceAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        if (method == null)
            throw new InvalidOperationException("LoadProformaIntoInvoiceAsync was not found on InvoiceView.");

        // A single Guid argument is passed. The call is awaited only if it returns a Task, and an
        // exception thrown synchronously inside the method arrives wrapped by reflection.
        if (method.Invoke(invoiceView, new object[] { proformaId }) is Task task)
            await task.ConfigureAwait(true);
    }

    /// <summary>
    /// A depth-first, pre-order walk of the visual tree that compares the short type name without
    /// the namespace and returns the first element that matches.
    /// </summary>
    private static FrameworkElement? FindVisualChildByTypeName(DependencyObject root, string typeName)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && fe.GetType().Name == typeName)
                return fe;

            var found = FindVisualChildByTypeName(child, typeName);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Prints the selected proforma by its id, and with no selection shows a prompt instead.
    /// </summary>
    private async void BtnPrint_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = SelectedRow;
            if (row == null)
            {
                MessageBox.Show(this, "Select a proforma first.", "Print Proforma", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await DocumentPrintService.PrintProformaInvoiceAsync(row.Id).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Print Proforma", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds the email payload for the selected proforma first, then hands it to the email UI with
    /// this window as owner.
    /// </summary>
    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = SelectedRow;
            if (row == null)
            {
                MessageBox.Show(this, "Select a proforma first.", "Email Proforma", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var payload = await DocumentEmailExport.BuildProformaAsync(row.Id).ConfigureAwait(true);
            await DocumentEmailUi.SendAsync(this, payload).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Email Proforma", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A double-click prints the selected row. Unlike the Print button, it does nothing and shows
    /// no message when nothing is selected.
    /// </summary>
    private async void GridProformas_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        try
        {
            await BtnPrint_Click_Safe().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Print Proforma", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task BtnPrint_Click_Safe()
    {
        if (SelectedRow == null) return;
        await DocumentPrintService.PrintProformaInvoiceAsync(SelectedRow.Id).ConfigureAwait(true);
    }

    /// <summary>
    /// Checks run in this order: administrator role, a selection, Open status, age from the cached
    /// row, and then a confirmation. After that the proforma is read again from the database and
    /// the status and age checks are repeated against current data before it is removed.
    /// </summary>
    private async void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!IsAdministrator())
            {
                MessageBox.Show(this, "Only an Administrator may delete proforma invoices.", "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var row = SelectedRow;
            if (row == null)
            {
                MessageBox.Show(this, "Select a proforma first.", "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!string.Equals(row.Status, "Open", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, $"Proforma {row.ProformaNumber} is {row.Status} and cannot be deleted.", "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var age = DateTime.UtcNow - row.CreatedUtc;
            if (age < TimeSpan.FromDays(7))
            {
                // For example, an age of 2.5 days shows "2 day(s) old" and "about 5 day(s)
                // remaining", and 6.9 days shows 6 days old and about 1 day remaining.
                var next = 7 - (int)age.TotalDays;
                MessageBox.Show(this,
                    $"Proforma {row.ProformaNumber} is only {(int)age.TotalDays} day(s) old. " +
                    $"Deletion is allowed after 7 days (about {Math.Max(next, 1)} day(s) remaining).",
                    "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(this, "Permanently delete proforma " + row.ProformaNumber + "?\n\nThis cannot be undone.",
                    "Delete Proforma", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            await using var db = CreateDb();
            // Loaded with its lines so the header and lines are both tracked when Remove is
            // called.
            var p = await db.ProformaInvoices.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == row.Id).ConfigureAwait(true);
            if (p == null)
            {
                MessageBox.Show(this, "The proforma was not found.", "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!string.Equals(p.Status, "Open", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Only Open proformas can be deleted.", "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DateTime.UtcNow - p.CreatedUtc < TimeSpan.FromDays(7))
            {
                MessageBox.Show(this, "Proforma is not yet 7 days old.", "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            db.ProformaInvoices.Remove(p);
            await db.SaveChangesAsync().ConfigureAwait(true);

            // Uses the number from the cached row, which stays valid after the entity is deleted.
            TxtStatus.Text = $"Deleted {row.ProformaNumber}.";
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Delete Proforma", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The display row that RefreshAsync builds. Its properties are init-only, so rows never change
    /// after a refresh and are replaced on the next one.
    /// </summary>
    private sealed class ProformaRow
    {
        public Guid Id { get; init; }
        public string ProformaNumber { get; init; } = string.Empty;
        public string DateText { get; init; } = string.Empty;
        public string CustomerCode { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
        public decimal GrandTotal { get; init; }
        /// <summary>
        /// Formatted with the current culture to two decimals, for example 1234.5 becomes
        /// "1,234.50" under en-US.
        /// </summary>
        public string GrandTotalText => GrandTotal.ToString("N2", CultureInfo.CurrentCulture);
        public string Status { get; init; } = string.Empty;
        public string AgeText { get; init; } = string.Empty;
        /// <summary>
        /// Kept as the raw UTC value so the delete handler can work out the exact age, which
        /// AgeText rounds away.
        /// </summary>
        public DateTime CreatedUtc { get; init; }
        public bool CanDelete { get; init; }
    }
}
