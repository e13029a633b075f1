/*
 * Shows a modal WPF window where the user finds a customer and hands it back to the caller, or
 * creates one and has it selected in the list. Each search loads the Customers table through a new
 * RetailErpDbContext. It then filters in memory with a case-insensitive substring match, caps the
 * result at 400 rows, and maps each entity to a CustomerPick through reflection helpers that read
 * properties by name, with fallbacks. The grid is bound to one ObservableCollection, which
 * SearchAsync clears and refills. The Loaded event, Enter, the search button and a successful
 * create all start a search. Select_Click sets SelectedCustomer before setting DialogResult to
 * true, so callers read it after ShowDialog returns true.
 */
using Microsoft.EntityFrameworkCore;

using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Services;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RetailERP.Presentation.BackOffice.Views.Sales
{
    public partial class CustomerSearchDialog : Window
    {
        /// <summary>
        /// Stays null unless Select_Click runs with a row selected, so a cancelled dialog leaves it
        /// null.
        /// </summary>
        public CustomerPick? SelectedCustomer { get; private set; }

        /// <summary>
        /// The display columns are copies of fields from Pick, and Pick is the object Select_Click
        /// returns to the caller.
        /// </summary>
        private sealed record GridRow(string Code, string Name, string Email, string Phone, CustomerPick Pick);

        /// <summary>
        /// Filled by reflection in QueryCustomersAsync, so Id can be Guid.Empty, and Email, Phone,
        /// Address, CityCode and Memo can hold null despite their declared types.
        /// </summary>
        public sealed record CustomerPick(
            Guid Id,
            string Code,
            string Name,
            string Email,
            string Phone,
            string Address,
            string CityCode,
            string Memo,
            decimal CreditBalance);

        /// <summary>
        /// The grid's only items source; SearchAsync clears and refills it, and the grid updates
        /// through the collection's change notifications.
        /// </summary>
        private readonly ObservableCollection<GridRow> _rows = new();

        public CustomerSearchDialog()
        {
            InitializeComponent();
            GridCustomers.ItemsSource = _rows;

            // Auto-load & auto-focus
            Loaded += (_, __) =>
            {
                TxtSearch.Focus();
                // The returned task is discarded, so SearchAsync must catch and report its own
                // failures; its whole body sits in try/catch.
                _ = SearchAsync(); // initial load with current term
            };
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected, the dialog stays open and a hint appears in the status line.
            if (GridCustomers.SelectedItem is GridRow row)
            {
                SelectedCustomer = row.Pick;
                DialogResult = true;
                Close();
            }
            else
            {
                StatusText.Text = "Select a customer first.";
            }
        }

        private void GridCustomers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Forwards only when a row is selected, so a double click with no selection leaves the
            // status text alone.
            if (GridCustomers.SelectedItem is GridRow)
                Select_Click(sender, e);
        }

        private void TxtSearch_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled stops the key event from routing any further.
                e.Handled = true;
                _ = SearchAsync(); // async fire
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape reuses the cancel path and closes with DialogResult false.
                Cancel_Click(sender, e);
            }
        }

        private void BtnSearch_Click(object sender, RoutedEventArgs e)
        {
            _ = SearchAsync();
        }

        /// <summary>
        /// The await here has no ConfigureAwait, so it resumes on the UI thread even though the
        /// query inside uses ConfigureAwait(false); that lets the code after it touch _rows and the
        /// controls.
        /// </summary>
        private async Task SearchAsync()
        {
            try
            {
                StatusText.Text = string.Empty;
                var term = (TxtSearch.Text ?? string.Empty).Trim();

                // Cleared before the await, so old rows vanish while the query runs and never mix
                // with new ones.
                _rows.Clear();
                var picks = await QueryCustomersAsync(term);

                foreach (var p in picks)
                {
                    _rows.Add(new GridRow(
                        Code: p.Code,
                        Name: p.Name,
                        Email: p.Email,
                        Phone: p.Phone,
                        Pick: p));
                }

                if (_rows.Count == 0)
                    StatusText.Text = "No customers found.";

                if (_rows.Count > 0)
                {
                    // Preselects the first match, so Select works without clicking a row first.
                    GridCustomers.SelectedIndex = 0;
                    GridCustomers.Focus();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Search failed.";
                // Shows the full exception text, including the stack trace.
                MessageBox.Show(ex.ToString(), "Customer Search Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An async void event handler, so its own try/catch is the only thing that catches
        /// failures from the create or the refresh.
        /// </summary>
        private async void BtnNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StatusText.Text = string.Empty;

                // Reuse the MasterData create dialog
                var dlg = new Views.MasterData.CreateCustomerDialog
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // ShowDialog blocks until the child window closes; both null and false count as
                // cancel.
                var ok = dlg.ShowDialog() == true;
                if (!ok || dlg.Result == null)
                    return;

                // Create in DB
                await CreateCustomerInDatabaseAsync(dlg.Result.CustomerCode, dlg.Result.DisplayName, dlg.Result.Email, dlg.Result.Phone);

                // Refresh list and try select the newly created customer
                await SearchAsync();

                // SearchAsync has already selected index 0. This replaces that selection only if
                // the new code, compared ignoring case, is among the rows returned for the current
                // search term; it can be filtered out or fall past the 400 cap.
                var code = (dlg.Result.CustomerCode ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(code))
                {
                    var row = _rows.FirstOrDefault(r => string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase));
                    if (row != null)
                        GridCustomers.SelectedItem = row;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "Create customer failed.";
                MessageBox.Show(ex.ToString(), "Create Customer Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string ResolveConnectionString()
        {
            // Both database helpers use this, so reads and writes go through the same connection
            // string.
            return BackOfficeConnection.Resolve(null);
        }

        /// <summary>
        /// Reads every customer row ordered by CustomerCode, then filters and caps in memory, so
        /// the cost grows with the table size whatever the term is. For example, the term "ann"
        /// keeps any customer whose code, name, email or phone contains "ANN" in any case.
        /// </summary>
        private static async Task<List<CustomerPick>> QueryCustomersAsync(string term)
        {
            var cs = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            // A new context for each call, disposed when the method returns.
            await using var db = new RetailErpDbContext(options);

            // No tracking, since the entities are only read and mapped.
            var q = db.Customers.AsNoTracking().OrderBy(c => c.CustomerCode);
            var list = await q.ToListAsync().ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(term))
            {
                var t = term.Trim();
                list = list.Where(c =>
                    Contains(c, "CustomerCode", t) ||
                    Contains(c, "DisplayName", t) ||
                    Contains(c, "Name", t) ||
                    Contains(c, "Email", t) ||
                    Contains(c, "Phone", t)
                ).ToList();
            }

            // The cap applies after filtering, so the 400 kept are the first matches in code
            // order.
            list = list.Take(400).ToList();

            // Rows whose code and name are both blank after trimming are dropped, so the result
            // can hold fewer than the rows taken.
            return list.Select(c =>
            {
                // A missing or unparsable Id becomes Guid.Empty instead of dropping the row.
                var id = TryGetGuidByName(c, "Id") ?? Guid.Empty;

                // Tries CustomerCode, then Code; the result is trimmed and never null.
                var code = (TryGetStringByName(c, "CustomerCode")
                           ?? TryGetStringByName(c, "Code")
                           ?? string.Empty).Trim();

                var name = (TryGetStringByName(c, "DisplayName")
                           ?? TryGetStringByName(c, "Name")
                           ?? string.Empty).Trim();

                var email = TryGetStringByName(c, "Email");
                var phone = TryGetStringByName(c, "Phone");

                var addr = TryGetStringByName(c, "Address")
                           ?? TryGetStringByName(c, "PostalAddress")
                           ?? TryGetStringByName(c, "StreetAddress");

                var city = TryGetStringByName(c, "CityCode")
                           ?? TryGetStringByName(c, "Code");

                var memo = TryGetStringByName(c, "Memo")
                           ?? TryGetStringByName(c, "Notes");

                // Tries CreditBalance, then Balance, then falls back to zero.
                var credit = TryGetDecimalByName(c, "CreditBalance")
                             ?? TryGetDecimalByName(c, "Balance")
                             ?? 0m;

                return new CustomerPick(
                    Id: id,
                    Code: code,
                    Name: name,
                    Email: email,
                    Phone: phone,
                    Address: addr,
                    CityCode: city,
                    Memo: memo,
                    CreditBalance: credit);
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.Code) || !string.IsNullOrWhiteSpace(x.Name))
            .ToList();
        }

        /// <summary>
        /// A null code or name throws at Trim before anything is saved. Property names that are
        /// missing or not writable are skipped silently, so mostly failures from SaveChangesAsync
        /// reach the caller.
        /// </summary>
        private static async Task CreateCustomerInDatabaseAsync(string code, string name, string email, string phone)
        {
            var cs = ResolveConnectionString();

            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(cs)
                .Options;

            await using var db = new RetailErpDbContext(options);

            // Activator.CreateInstance needs a public parameterless constructor.
            var entity = Activator.CreateInstance(typeof(CustomerEntity))
                         ?? throw new InvalidOperationException("Failed to create CustomerEntity.");

            // Minimal safe assignment by property names
            TrySetByName(entity, "Id", Guid.NewGuid());
            TrySetByName(entity, "CustomerCode", code.Trim());
            TrySetByName(entity, "DisplayName", name.Trim());
            TrySetByName(entity, "Email", email);
            TrySetByName(entity, "Phone", phone);
            TrySetByName(entity, "IsActive", true);
            TrySetByName(entity, "CreatedUtc", DateTime.UtcNow);

            db.Customers.Add((CustomerEntity)entity);
            // ConfigureAwait(false) is fine here because no UI code runs after it in this method.
            await db.SaveChangesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Null, empty or whitespace values never match; otherwise it is an ordinal substring test
        /// that ignores case.
        /// </summary>
        private static bool Contains(object obj, string propertyName, string term)
        {
            var s = TryGetStringByName(obj, propertyName);
            if (string.IsNullOrWhiteSpace(s)) return false;
            return s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks up public instance properties ignoring case. Any reflection error, such as two
        /// properties differing only by case, returns null, the same as a missing property.
        /// </summary>
        private static string? TryGetStringByName(object target, string propertyName)
        {
            try
            {
                var p = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null || !p.CanRead) return null;

                var v = p.GetValue(target);
                if (v is null) return null;

                // Formats with the current culture; for example, decimal 1234.5 becomes "1234,5"
                // under a culture that uses a comma for decimals.
                return Convert.ToString(v, CultureInfo.CurrentCulture);
            }
            catch
            {
                return null;
            }
        }

        private static Guid? TryGetGuidByName(object target, string propertyName)
        {
            try
            {
                var p = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null || !p.CanRead) return null;

                var v = p.GetValue(target);
                if (v is null) return null;

                // A stored Guid is returned as is; any other value is formatted invariantly and
                // parsed.
                if (v is Guid g) return g;

                if (Guid.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out var g2))
                    return g2;

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static decimal? TryGetDecimalByName(object target, string propertyName)
        {
            try
            {
                var p = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null || !p.CanRead) return null;

                var v = p.GetValue(target);
                if (v is null) return null;

                if (v is decimal d) return d;

                // NumberStyles.Number allows thousands separators, so "1,234.50" parses
                // invariantly as 1234.50, and "12,5" parses as 125.
                if (decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var d2))
                    return d2;

                // Reached only when invariant parsing fails.
                if (decimal.TryParse(Convert.ToString(v, CultureInfo.CurrentCulture),
                        NumberStyles.Number,
                        CultureInfo.CurrentCulture,
                        out var d3))
                    return d3;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A best-effort setter: missing, read-only or unconvertible properties are left unchanged
        /// and raise no error.
        /// </summary>
        private static void TrySetByName(object target, string propertyName, object? value)
        {
            try
            {
                var p = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null || !p.CanWrite) return;

                if (value is null)
                {
                    // Null is assigned only to reference or Nullable<T> properties; a non-nullable
                    // value type keeps its current value.
                    if (!p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null)
                        p.SetValue(target, null);
                    return;
                }

                // Unwraps Nullable<T>, so for example a Guid is assigned directly to a Guid?
                // property.
                var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                if (t.IsInstanceOfType(value))
                {
                    p.SetValue(target, value);
                    return;
                }

                try
                {
                    // Needs an IConvertible value; for example, int 1 becomes 1m for a decimal
                    // property. If conversion fails, the property keeps its value.
                    var converted = Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
                    p.SetValue(target, converted);
                }
                catch
                {
                    // ignore
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
