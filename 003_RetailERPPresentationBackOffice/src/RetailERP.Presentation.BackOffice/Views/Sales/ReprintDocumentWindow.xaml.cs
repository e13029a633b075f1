/*
 * Shows the 500 most recent saved sales documents of one chosen kind, lets the user filter them in
 * memory, and reprints or emails the selected one. The constructor can preselect a kind, and the
 * first load runs once the window's Loaded event fires. LoadAsync checks permissions and then
 * calls one of five loaders. Each loader opens its own database context, reads the newest rows and
 * looks up customers in a second query, then flattens everything into DocumentRow objects. Those
 * rows are kept in _all, and ApplyFilter builds the visible grid from them. Reprint and email
 * dispatch on the selected row's own kind.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Security;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Help;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.Shared;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

/// <summary>
/// Searchable list of previously-saved sales documents (invoice, quotation, sales order,
/// proforma or credit note) available to reprint or email.
/// </summary>
public partial class ReprintDocumentWindow : Window
{
    /// <summary>
    /// The member names double as the combo box item Tag strings that SelectDocType and
    /// ResolveSelectedKind match against.
    /// </summary>
    public enum DocumentKind
    {
        Invoice,
        Quotation,
        SalesOrder,
        ProformaInvoice,
        CreditNote
    }

    /// <summary>
    /// Holds the full result of the last successful load. ApplyFilter always derives the grid
    /// contents from this list, and each successful load replaces it entirely.
    /// </summary>
    private readonly List<DocumentRow> _all = new();
    /// <summary>
    /// Picks which loader LoadAsync calls. When no initial kind is passed it keeps its default,
    /// Invoice, because that is the enum's first member.
    /// </summary>
    private DocumentKind _kind;
    /// <summary>
    /// Raised while the constructor selects a combo item in code, so that the SelectionChanged
    /// handler does not treat the change as a user choice.
    /// </summary>
    private bool _suppressTypeChange;

    public ReprintDocumentWindow(DocumentKind? initialKind = null)
    {
        InitializeComponent();
        HelpContextHelper.Attach(this, "reprint-document");
        if (initialKind is { } kind)
        {
            _suppressTypeChange = true;
            SelectDocType(kind);
            _suppressTypeChange = false;
            // The kind is assigned directly rather than read back from the combo box, so it holds
            // even when no item's Tag matches the kind.
            _kind = kind;
        }

        // Loading waits for Loaded because CmbDocType_SelectionChanged ignores changes until
        // IsLoaded is true, and the grid and status controls are only shown from then on.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Finds the item whose Tag equals the enum name, ignoring case, and selects it. If no item
    /// matches, the current selection is left unchanged.
    /// </summary>
    private void SelectDocType(DocumentKind kind)
    {
        foreach (ComboBoxItem item in CmbDocType.Items)
        {
            if (string.Equals(item.Tag as string, kind.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                CmbDocType.SelectedItem = item;
                return;
            }
        }
    }

    private async void CmbDocType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the selection changes raised during InitializeComponent or by SelectDocType, so
        // the only reload at startup is the one triggered by Loaded.
        if (!IsLoaded || _suppressTypeChange)
            return;

        _kind = ResolveSelectedKind();
        await LoadAsync();
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private async void DgDocuments_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        await ReprintSelectedAsync();

    private async void BtnReprint_Click(object sender, RoutedEventArgs e) => await ReprintSelectedAsync();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Maps the selected item's Tag to a kind by exact, case-sensitive text. No selection, a
    /// non-string Tag or an unknown tag all fall back to Invoice.
    /// </summary>
    private DocumentKind ResolveSelectedKind()
    {
        if (CmbDocType.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            return tag switch
            {
                "Quotation" => DocumentKind.Quotation,
                "SalesOrder" => DocumentKind.SalesOrder,
                "ProformaInvoice" => DocumentKind.ProformaInvoice,
                "CreditNote" => DocumentKind.CreditNote,
                _ => DocumentKind.Invoice
            };
        }
        return DocumentKind.Invoice;
    }

    private async Task LoadAsync()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var user = CurrentUserSession.Current;
        // Credit notes need either sales.credit_note or sales.list_orders. Every other kind needs
        // any one of list_orders, enter_order or amend_order. When permission is denied the method
        // returns before touching the grid, so the previous rows stay visible.
        if (_kind == DocumentKind.CreditNote)
        {
            if (!evaluator.Can(user, "sales.credit_note") && !evaluator.Can(user, "sales.list_orders"))
            {
                MessageBox.Show(this, "You do not have permission to reprint credit notes.", "Reprint Document",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        else if (!evaluator.Can(user, "sales.list_orders") &&
                 !evaluator.Can(user, "sales.enter_order") &&
                 !evaluator.Can(user, "sales.amend_order"))
        {
            MessageBox.Show(this, "You do not have permission to reprint sales documents.", "Reprint Document",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reprint is disabled and the grid is emptied before the query, so no stale row can be
        // reprinted while the load is running.
        BtnReprint.IsEnabled = false;
        TxtStatus.Text = "Loading…";
        DgDocuments.ItemsSource = null;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the following lines need
            // because they update controls. The loaders use ConfigureAwait(false) internally since
            // they touch no UI.
            var rows = _kind switch
            {
                DocumentKind.Quotation => await LoadQuotationsAsync().ConfigureAwait(true),
                DocumentKind.SalesOrder => await LoadSalesOrdersAsync().ConfigureAwait(true),
                DocumentKind.ProformaInvoice => await LoadProformaInvoicesAsync().ConfigureAwait(true),
                DocumentKind.CreditNote => await LoadCreditNotesAsync().ConfigureAwait(true),
                _ => await LoadInvoicesAsync().ConfigureAwait(true)
            };
            // _all is only replaced here, after a successful load. If a loader throws, _all keeps
            // the earlier rows even though the grid was cleared at the start.
            _all.Clear();
            _all.AddRange(rows);
            ApplyFilter();
            // This replaces the status text that ApplyFilter just wrote, so right after a reload
            // the status shows the loaded count even when a search term is active.
            TxtStatus.Text = $"{_all.Count} document(s) loaded (most recent 500).";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "Load failed.";
            MessageBox.Show(this, ex.Message, "Reprint Document", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Reprint is re-enabled in finally, so it comes back after a failed load as well.
            BtnReprint.IsEnabled = true;
        }
    }

    /// <summary>
    /// Keeps the rows in which any of six text fields contains the trimmed term, ignoring case;
    /// TotalText is not searched. For example, the term "inv-00" matches a DocumentNumber of
    /// "INV-0012". An empty or whitespace term shows every row. The first match is selected so that
    /// reprint and email work without a click.
    /// </summary>
    private void ApplyFilter()
    {
        var term = (TxtSearch.Text ?? string.Empty).Trim();
        IEnumerable<DocumentRow> query = _all;
        if (!string.IsNullOrWhiteSpace(term))
        {
            query = query.Where(x =>
                Contains(x.DocumentNumber, term) ||
                Contains(x.DateText, term) ||
                Contains(x.CustomerCode, term) ||
                Contains(x.CustomerName, term) ||
                Contains(x.Reference, term) ||
                Contains(x.Status, term));
        }

        // The result is materialised into a list so the grid gets a fixed snapshot and the count
        // below comes from the same data.
        var filtered = query.ToList();
        DgDocuments.ItemsSource = filtered;
        if (filtered.Count > 0)
            DgDocuments.SelectedIndex = 0;
        TxtStatus.Text = string.IsNullOrWhiteSpace(term)
            ? $"{_all.Count} document(s) loaded (most recent 500)."
            : $"Showing {filtered.Count} of {_all.Count} document(s).";
    }

    /// <summary>
    /// Blank or null field values never match. Without that check, a whitespace-only field would
    /// match a space in the term, and a null field would throw.
    /// </summary>
    private static bool Contains(string value, string term) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Reprints the selected grid row, or shows a hint and returns when nothing is selected.
    /// </summary>
    private async Task ReprintSelectedAsync()
    {
        if (DgDocuments.SelectedItem is not DocumentRow row)
        {
            MessageBox.Show(this, "Select a document to reprint.", "Reprint Document",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Reprint stays disabled during printing so a double-click or repeated press cannot start
        // a second print of the same document.
        BtnReprint.IsEnabled = false;
        try
        {
            // The switch uses the row's own Kind, so a row prints as the kind it was loaded as
            // even if the combo box has changed since.
            switch (row.Kind)
            {
                case DocumentKind.Quotation:
                    await DocumentPrintService.PrintQuotationAsync(row.DocumentId).ConfigureAwait(true);
                    break;
                case DocumentKind.SalesOrder:
                    await DocumentPrintService.PrintSalesOrderAsync(row.DocumentId).ConfigureAwait(true);
                    break;
                case DocumentKind.ProformaInvoice:
                    await DocumentPrintService.PrintProformaInvoiceAsync(row.DocumentId).ConfigureAwait(true);
                    break;
                case DocumentKind.CreditNote:
                    await DocumentPrintService.PrintCreditNoteAsync(row.DocumentId).ConfigureAwait(true);
                    break;
                default:
                    await DocumentPrintService.PrintInvoiceAsync(row.DocumentId).ConfigureAwait(true);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A print failure is shown to the user and ends here, and finally re-enables the
            // button.
            MessageBox.Show(this, ex.Message, "Reprint Document", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnReprint.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds an email payload for the selected row through the DocumentEmailExport builder for its
    /// kind, then passes it to DocumentEmailUi.SendAsync with this window as the owner. Any
    /// exception from building or sending is shown in a message box.
    /// </summary>
    private async void BtnEmail_Click(object sender, RoutedEventArgs e)
    {
        if (DgDocuments.SelectedItem is not DocumentRow row)
        {
            MessageBox.Show(this, "Select a document to email.", "Email Document",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The email button is disabled only while this handler runs and is restored in finally.
        BtnEmail.IsEnabled = false;
        try
        {
            DocumentEmailPayload? payload = row.Kind switch
            {
                DocumentKind.Quotation => await DocumentEmailExport.BuildQuotationAsync(row.DocumentId).ConfigureAwait(true),
                DocumentKind.SalesOrder => await DocumentEmailExport.BuildSalesOrderAsync(row.DocumentId).ConfigureAwait(true),
                DocumentKind.ProformaInvoice => await DocumentEmailExport.BuildProformaAsync(row.DocumentId).ConfigureAwait(true),
                DocumentKind.CreditNote => await DocumentEmailExport.BuildCreditNoteAsync(row.DocumentId).ConfigureAwait(true),
                _ => await DocumentEmailExport.BuildInvoiceAsync(row.DocumentId).ConfigureAwait(true)
            };
            await DocumentEmailUi.SendAsync(this, payload!).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Email Document",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            BtnEmail.IsEnabled = true;
        }
    }

    /// <summary>
    /// Resolved again on every loader call from the application base directory, with null as the
    /// first argument.
    /// </summary>
    private static string ResolveConnectionString() =>
        RetailErpConnectionStringResolver.Resolve(null, AppContext.BaseDirectory);

    /// <summary>
    /// One flattened grid row shared by all five document kinds. The properties are init-only, so a
    /// row does not change after a loader builds it, and the string fields default to empty text.
    /// </summary>
    private sealed class DocumentRow
    {
        public Guid DocumentId { get; init; }
        public DocumentKind Kind { get; init; }
        public string DocumentNumber { get; init; } = string.Empty;
        public string DateText { get; init; } = string.Empty;
        public string CustomerCode { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public decimal Total { get; init; }
        /// <summary>
        /// Formats the total with N2 in the current culture. For example, 1234.5 shows as
        /// "1,234.50" under en-US.
        /// </summary>
        public string TotalText => Total.ToString("N2", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Each call creates and disposes its own context, reads untracked rows, and keeps the 500
    /// newest invoices by InvoiceDate. Customers come from a second query keyed by id; when a
    /// customer is not found, the code and name columns stay empty.
    /// </summary>
    private static async Task<List<DocumentRow>> LoadInvoicesAsync()
    {
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options;
        await using var db = new RetailErpDbContext(options);
        var list = await db.Invoices.AsNoTracking()
            .OrderByDescending(x => x.InvoiceDate)
            .Take(500)
            .ToListAsync().ConfigureAwait(false);
        // With no invoices there is nothing to join, so the customer query is skipped.
        if (list.Count == 0)
            return new List<DocumentRow>();

        // Distinct keeps the customer lookup small: 500 invoices for 3 customers send only 3 ids.
        var customerIds = list.Select(i => i.CustomerId).Distinct().ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c).ConfigureAwait(false);

        return list.Select(inv =>
        {
            customers.TryGetValue(inv.CustomerId, out var customer);
            // The date is converted to local time before formatting as yyyy-MM-dd, so the text
            // shows the local calendar day, and search matches that text.
            return new DocumentRow
            {
                DocumentId = inv.Id,
                Kind = DocumentKind.Invoice,
                DocumentNumber = inv.InvoiceNumber,
                DateText = inv.InvoiceDate.ToLocalTime().ToString("yyyy-MM-dd"),
                CustomerCode = customer?.CustomerCode ?? string.Empty,
                CustomerName = customer?.DisplayName ?? string.Empty,
                Reference = inv.ReferenceNumber ?? string.Empty,
                Status = inv.Status ?? string.Empty,
                Total = inv.Total
            };
        }).ToList();
    }

    /// <summary>
    /// Same pattern as LoadInvoicesAsync, but ordered by CreatedUtc and using the quotation's
    /// number, Reference and GrandTotal.
    /// </summary>
    private static async Task<List<DocumentRow>> LoadQuotationsAsync()
    {
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options;
        await using var db = new RetailErpDbContext(options);
        var list = await db.Quotations.AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc)
            .Take(500)
            .ToListAsync().ConfigureAwait(false);
        if (list.Count == 0)
            return new List<DocumentRow>();

        var customerIds = list.Select(q => q.CustomerId).Distinct().ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c).ConfigureAwait(false);

        return list.Select(q =>
        {
            customers.TryGetValue(q.CustomerId, out var customer);
            return new DocumentRow
            {
                DocumentId = q.Id,
                Kind = DocumentKind.Quotation,
                DocumentNumber = q.QuotationNumber,
                DateText = q.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                CustomerCode = customer?.CustomerCode ?? string.Empty,
                CustomerName = customer?.DisplayName ?? string.Empty,
                Reference = q.Reference ?? string.Empty,
                Status = q.Status ?? string.Empty,
                Total = q.GrandTotal
            };
        }).ToList();
    }

    /// <summary>
    /// Same pattern for sales orders: ordered by CreatedUtc, with SalesOrderNumber and GrandTotal.
    /// </summary>
    private static async Task<List<DocumentRow>> LoadSalesOrdersAsync()
    {
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options;
        await using var db = new RetailErpDbContext(options);
        var list = await db.SalesOrders.AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc)
            .Take(500)
            .ToListAsync().ConfigureAwait(false);
        if (list.Count == 0)
            return new List<DocumentRow>();

        var customerIds = list.Select(o => o.CustomerId).Distinct().ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c).ConfigureAwait(false);

        return list.Select(o =>
        {
            customers.TryGetValue(o.CustomerId, out var customer);
            return new DocumentRow
            {
                DocumentId = o.Id,
                Kind = DocumentKind.SalesOrder,
                DocumentNumber = o.SalesOrderNumber,
                DateText = o.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                CustomerCode = customer?.CustomerCode ?? string.Empty,
                CustomerName = customer?.DisplayName ?? string.Empty,
                Reference = o.Reference ?? string.Empty,
                Status = o.Status ?? string.Empty,
                Total = o.GrandTotal
            };
        }).ToList();
    }

    /// <summary>
    /// Same pattern for proforma invoices: ordered by CreatedUtc, with ProformaNumber and
    /// GrandTotal.
    /// </summary>
    private static async Task<List<DocumentRow>> LoadProformaInvoicesAsync()
    {
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options;
        await using var db = new RetailErpDbContext(options);
        var list = await db.ProformaInvoices.AsNoTracking()
            .OrderByDescending(x => x.CreatedUtc)
            .Take(500)
            .ToListAsync().ConfigureAwait(false);
        if (list.Count == 0)
            return new List<DocumentRow>();

        var customerIds = list.Select(p => p.CustomerId).Distinct().ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c).ConfigureAwait(false);

        return list.Select(p =>
        {
            customers.TryGetValue(p.CustomerId, out var customer);
            return new DocumentRow
            {
                DocumentId = p.Id,
                Kind = DocumentKind.ProformaInvoice,
                DocumentNumber = p.ProformaNumber,
                DateText = p.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd"),
                CustomerCode = customer?.CustomerCode ?? string.Empty,
                CustomerName = customer?.DisplayName ?? string.Empty,
                Reference = p.Reference ?? string.Empty,
                Status = p.Status ?? string.Empty,
                Total = p.GrandTotal
            };
        }).ToList();
    }

    /// <summary>
    /// Follows the same pattern, with two differences. The Reference column holds the number of the
    /// original invoice instead of a reference field, and the Status text is derived from IsPosted.
    /// </summary>
    private static async Task<List<DocumentRow>> LoadCreditNotesAsync()
    {
        var options = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options;
        await using var db = new RetailErpDbContext(options);
        var notes = await db.CustomerCreditNoteHeaders.AsNoTracking()
            .OrderByDescending(x => x.CreditNoteDate)
            .Take(500)
            .ToListAsync().ConfigureAwait(false);
        if (notes.Count == 0)
            return new List<DocumentRow>();

        var customerIds = notes.Select(n => n.CustomerId).Distinct().ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c).ConfigureAwait(false);

        // Only notes that have an original invoice add ids, and Distinct collapses several notes
        // raised against the same invoice into one id.
        var invoiceIds = notes.Where(n => n.OriginalInvoiceId.HasValue)
            .Select(n => n.OriginalInvoiceId!.Value).Distinct().ToList();
        // When no note has an original invoice, the invoice query is skipped and an empty map is
        // used.
        var invoiceNumbers = invoiceIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Invoices.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.Id))
                .ToDictionaryAsync(i => i.Id, i => i.InvoiceNumber).ConfigureAwait(false);

        return notes.Select(n =>
        {
            customers.TryGetValue(n.CustomerId, out var customer);
            // Yields an empty string when the note has no original invoice or that invoice was not
            // returned by the lookup.
            var invoiceNumber = n.OriginalInvoiceId.HasValue && invoiceNumbers.TryGetValue(n.OriginalInvoiceId.Value, out var invNo) ? invNo : string.Empty;
            return new DocumentRow
            {
                DocumentId = n.Id,
                Kind = DocumentKind.CreditNote,
                DocumentNumber = n.CreditNoteNumber,
                DateText = n.CreditNoteDate.ToLocalTime().ToString("yyyy-MM-dd"),
                CustomerCode = customer?.CustomerCode ?? string.Empty,
                CustomerName = customer?.DisplayName ?? string.Empty,
                Reference = invoiceNumber,
                Status = n.IsPosted ? "Posted" : "Unposted",
                Total = n.TotalAmount
            };
        }).ToList();
    }
}
