/*
 * Loads the newest sales orders and invoices, with their customers, into display rows for result
 * dialogs. It also drives child windows by reaching into their views through the visual tree and
 * reflection. Each loader opens its own short-lived context from the active connection string,
 * reads up to 500 documents untracked, then fetches the matching customers in one second query.
 * The window helpers first yield to the window's dispatcher, then locate a view by its type name,
 * write a document number into a text box field and invoke a reload or convert method on the view.
 * A reflection scan of SystemRuleKeys constants picks out a supplier-payment rule key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RetailERP.Application.Security;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Abstractions;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using RetailERP.Infrastructure.Security;
using RetailERP.Presentation.BackOffice.Views.Sales;
using RetailERP.Presentation.BackOffice.Views.Inventory;

namespace RetailERP.Presentation.BackOffice;

public partial class MainWindow : Window
{
    #region MAIN MENU SALES ORDERS - SHOW FRAME WINDOWS / PAYMENT PLAN / CONVERT SALES ORDER TO INVOICE (QUOTATION)

    /// <summary>
    /// Orders are taken newest first by creation time, capped at 500 in the query itself, so older
    /// orders never reach the dialog.
    /// </summary>
    internal static async Task<List<SalesOrderResultsDialog.SalesOrderResultRow>> LoadSalesOrderResultRowsAsync()
    {
        string connectionString = ResolveConnectionString();

        DbContextOptions<RetailErpDbContext> options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        // The context lives only for this call; every row is materialized by the final ToList
        // before it is disposed.
        await using RetailErpDbContext db = new RetailErpDbContext(options);

        // With ConfigureAwait(false) the continuations may run on a pool thread; the code after
        // this only queries and builds plain rows.
        List<SalesOrderEntity> salesOrders = await db.SalesOrders
            .AsNoTracking()
            .OrderByDescending(q => q.CreatedUtc)
            .Take(500)
            .ToListAsync()
            .ConfigureAwait(false);

        // Returning early skips the customer query when there is nothing to look up.
        if (salesOrders.Count == 0)
            return new List<SalesOrderResultsDialog.SalesOrderResultRow>();

        // Distinct ids keep the Contains filter short: 500 orders placed by 3 customers send only
        // 3 ids to the customer query.
        List<Guid> customerIds = salesOrders
            .Select(q => q.CustomerId)
            .Distinct()
            .ToList();

        List<CustomerEntity> customers = await db.Customers
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToListAsync()
            .ConfigureAwait(false);

        Dictionary<Guid, CustomerEntity> customerLookup = customers.ToDictionary(c => c.Id, c => c);

        // The final order is by local date text, then by number, both descending and ordinal. The
        // yyyy-MM-dd text sorts like the date, but within one day the time is lost and numbers
        // compare as text, so SO-9 comes before SO-10.
        return salesOrders
            .Select(q =>
            {
                // A missing customer leaves customer null; the row is still produced with an empty
                // name and code rather than dropped.
                customerLookup.TryGetValue(q.CustomerId, out CustomerEntity? customer);

                return new SalesOrderResultsDialog.SalesOrderResultRow
                {
                    SalesOrderId = q.Id,
                    SalesOrderNumber = q.SalesOrderNumber ?? string.Empty,
                    SalesOrderDateText = q.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    CustomerName = customer?.DisplayName ?? string.Empty,
                    CustomerCode = customer?.CustomerCode ?? string.Empty,
                    Reference = q.Reference ?? string.Empty,
                    Status = q.Status ?? string.Empty,
                    GrandTotal = q.GrandTotal
                };
            })
            .OrderByDescending(x => x.SalesOrderDateText, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(x => x.SalesOrderNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Same shape as the sales order loader, but it orders by InvoiceDate and maps ReferenceNumber
    /// and Total.
    /// </summary>
    internal static async Task<List<Views.Sales.InvoiceResultsDialog.InvoiceResultRow>> LoadInvoiceResultRowsAsync()
    {
        string connectionString = ResolveConnectionString();

        DbContextOptions<RetailErpDbContext> options = new DbContextOptionsBuilder<RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;

        await using RetailErpDbContext db = new RetailErpDbContext(options);

        List<RetailERP.Infrastructure.Persistence.Entities.Sales.InvoiceEntity> invoices = await db.Invoices
            .AsNoTracking()
            .OrderByDescending(q => q.InvoiceDate)
            .Take(500)
            .ToListAsync()
            .ConfigureAwait(false);

        // An empty invoice list skips the customer query.
        if (invoices.Count == 0)
            return new List<Views.Sales.InvoiceResultsDialog.InvoiceResultRow>();

        List<Guid> customerIds = invoices
            .Select(q => q.CustomerId)
            .Distinct()
            .ToList();

        List<CustomerEntity> customers = await db.Customers
            .AsNoTracking()
            .Where(c => customerIds.Contains(c.Id))
            .ToListAsync()
            .ConfigureAwait(false);

        Dictionary<Guid, CustomerEntity> customerLookup = customers.ToDictionary(c => c.Id, c => c);

        return invoices
            .Select(q =>
            {
                customerLookup.TryGetValue(q.CustomerId, out CustomerEntity? customer);

                return new Views.Sales.InvoiceResultsDialog.InvoiceResultRow
                {
                    InvoiceId = q.Id,
                    InvoiceNumber = q.InvoiceNumber ?? string.Empty,
                    InvoiceDateText = q.InvoiceDate.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    CustomerName = customer?.DisplayName ?? string.Empty,
                    CustomerCode = customer?.CustomerCode ?? string.Empty,
                    Reference = q.ReferenceNumber ?? string.Empty,
                    Status = q.Status ?? string.Empty,
                    Total = q.Total
                };
            })
            .OrderByDescending(x => x.InvoiceDateText, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(x => x.InvoiceNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Fills an open sales order window with one document. Failing to find the view or the reload
    /// method ends quietly without an error.
    /// </summary>
    private static async Task LoadSalesOrderIntoWindowAsync(Window salesOrderWindow, string salesOrderNumber)
    {
        if (salesOrderWindow is null)
            return;

        // Wait until the content is attached before searching named controls/methods inside it.
        await salesOrderWindow.Dispatcher.InvokeAsync(() => { });

        // Matching is by type name only, so any element class named SalesOrderView in any
        // namespace matches; the first one in depth-first order wins.
        FrameworkElement? salesOrderView = FindVisualChildByTypeName(salesOrderWindow, "SalesOrderView");
        if (salesOrderView is null)
            return;

        SetTextBoxFieldValue(salesOrderView, "txtDocumentNumber", salesOrderNumber);

        // Only non-public instance methods are searched, so a public method of this name would not
        // be found and nothing would load. A return value that is not a Task is ignored.
        if (salesOrderView.GetType()
                .GetMethod("ReloadSalesOrderByDocumentNumberAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .Invoke(salesOrderView, null) is Task task)
        {
            // ConfigureAwait(true) resumes on the dispatcher, so any code after this await stays
            // on the UI thread.
            await task.ConfigureAwait(true);
        }
    }

    private static async Task LoadInvoiceIntoWindowAsync(Window invoiceWindow, string invoiceNumber)
    {
        if (invoiceWindow is null)
            return;

        // Yields once to the dispatcher, as the sales order loader does, so queued work can attach
        // the view before the search.
        await invoiceWindow.Dispatcher.InvokeAsync(() => { });

        FrameworkElement? invoiceView = FindVisualChildByTypeName(invoiceWindow, "InvoiceView");
        if (invoiceView is null)
            return;

        SetTextBoxFieldValue(invoiceView, "txtDocumentNumber", invoiceNumber);

        if (invoiceView.GetType()
                .GetMethod("ReloadInvoiceByDocumentNumberAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                .Invoke(invoiceView, null) is Task task)
        {
            await task.ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Unlike the two loaders, this one throws InvalidOperationException when the view or method is
    /// absent, and it searches public as well as non-public methods.
    /// </summary>
    private static async Task OpenQuotationConvertInWindowAsync(Window quotationWindow)
    {
        if (quotationWindow is null)
            return;

        await quotationWindow.Dispatcher.InvokeAsync(() => { });

        FrameworkElement quotationView = FindVisualChildByTypeName(quotationWindow, "QuotationView")
            ?? throw new InvalidOperationException("QuotationView could not be found in QuotationWindow.");

        System.Reflection.MethodInfo method = quotationView.GetType().GetMethod(
            "OpenQuotationListForConvertToSalesOrderAsync",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("OpenQuotationListForConvertToSalesOrderAsync was not found on QuotationView.");

        if (method.Invoke(quotationView, null) is Task task)
            await task.ConfigureAwait(true);
    }

    /// <summary>
    /// Searches depth-first in pre-order: each child is tested, then its whole subtree, before the
    /// next sibling, and the parent itself is never tested. Only the visual tree is walked, so
    /// content that is not yet realized cannot be found.
    /// </summary>
    private static FrameworkElement? FindVisualChildByTypeName(DependencyObject parent, string typeName)
    {
        int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

            if (child is FrameworkElement element &&
                string.Equals(element.GetType().Name, typeName, StringComparison.OrdinalIgnoreCase))
            {
                return element;
            }

            FrameworkElement? nested = FindVisualChildByTypeName(child, typeName);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Reads a field, not a property, by name. If the field is absent, null or not a TextBox, the
    /// call does nothing. A null value is written as an empty string.
    /// </summary>
    private static void SetTextBoxFieldValue(object target, string fieldName, string value)
    {
        System.Windows.Controls.TextBox? textBox = target.GetType().GetField(
            fieldName,
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?
            .GetValue(target) as System.Windows.Controls.TextBox;

        if (textBox is not null)
            textBox.Text = value ?? string.Empty;
    }

    /// <summary>
    /// Properties that are missing or have no setter are skipped quietly; a value of the wrong type
    /// makes SetValue throw.
    /// </summary>
    private static void SetPropertyValue(object target, string propertyName, object? value)
    {
        System.Reflection.PropertyInfo? property = target.GetType().GetProperty(
            propertyName,
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

        if (property is not null && property.CanWrite)
            property.SetValue(target, value);
    }

    #endregion

    private static string ResolveConnectionString()
    {
        // Passes null to the resolver, and both loaders use its result unchanged.
        return RetailERP.Infrastructure.Configuration.CompanyDatabaseConnection
            .ResolveActiveConnectionString(null);
    }

    /// <summary>
    /// Returns the first string constant whose name or value mentions both supplier and payment, or
    /// null when none does or when reflection throws.
    /// </summary>
    internal static string? ResolveSupplierPaymentRuleKey()
    {
        try
        {
            Type ruleKeysType = typeof(SystemRuleKeys);

            // The first pass reads only the direct public nested groups, and a match there also
            // needs the group name to contain purch, credit or payment. A constant named
            // SupplierPaymentTerms in a group named PurchaseRules matches. The same constant in a
            // group named GeneralRules never matches, because the second pass reads only the outer
            // type.
            foreach (Type groupType in ruleKeysType.GetNestedTypes(System.Reflection.BindingFlags.Public))
            {
                foreach (System.Reflection.FieldInfo field in groupType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                {
                    // IsLiteral keeps only const fields, whose values GetRawConstantValue reads
                    // without an instance; static readonly strings are skipped.
                    if (!field.IsLiteral || field.FieldType != typeof(string))
                        continue;

                    string? value = field.GetRawConstantValue() as string;
                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    string fieldName = field.Name ?? string.Empty;
                    string groupName = groupType.Name ?? string.Empty;

                    bool nameMatches = fieldName.IndexOf("supplier", StringComparison.OrdinalIgnoreCase) >= 0
                        && fieldName.IndexOf("payment", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool valueMatches = value.IndexOf("supplier", StringComparison.OrdinalIgnoreCase) >= 0
                        && value.IndexOf("payment", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool groupMatches = groupName.IndexOf("purch", StringComparison.OrdinalIgnoreCase) >= 0
                        || groupName.IndexOf("credit", StringComparison.OrdinalIgnoreCase) >= 0
                        || groupName.IndexOf("payment", StringComparison.OrdinalIgnoreCase) >= 0;

                    // The first match in reflection order is returned, and .NET does not guarantee
                    // field order, so this code does not fix which of two matching constants is
                    // returned.
                    if ((nameMatches || valueMatches) && groupMatches)
                        return value;
                }
            }

            // The second pass reads constants declared directly on SystemRuleKeys, with no group
            // test.
            foreach (System.Reflection.FieldInfo field in ruleKeysType.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
            {
                if (!field.IsLiteral || field.FieldType != typeof(string))
                    continue;

                string? value = field.GetRawConstantValue() as string;
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                string fieldName = field.Name ?? string.Empty;

                bool nameMatches = fieldName.IndexOf("supplier", StringComparison.OrdinalIgnoreCase) >= 0
                    && fieldName.IndexOf("payment", StringComparison.OrdinalIgnoreCase) >= 0;
                bool valueMatches = value.IndexOf("supplier", StringComparison.OrdinalIgnoreCase) >= 0
                    && value.IndexOf("payment", StringComparison.OrdinalIgnoreCase) >= 0;

                if (nameMatches || valueMatches)
                    return value;
            }
        }
        catch
        {
        }

        // Reached when both passes find nothing or an exception was swallowed above.
        return null;
    }

    private sealed partial record NavItem(string Title, string Description, Action OnClick, params string[] RequiredAnyPermissions)
    {
        /// <summary>
        /// This is an init-only flag, false unless set in an object initializer or a
        /// with-expression.
        /// </summary>
        public bool OpensSecondaryOnHover { get; init; }
    }
}
