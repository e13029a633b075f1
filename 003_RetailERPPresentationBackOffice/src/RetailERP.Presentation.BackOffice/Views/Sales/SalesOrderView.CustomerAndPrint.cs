/*
 * Runs the sales-order customer and output flows: creating a customer through a modal dialog,
 * copying a customer's details into the order header, and saving before printing or emailing.
 * Customer records are loaded with Entity Framework and then handled only as plain objects. Every
 * field is read by property name through reflection, trying several candidate names in turn, so
 * any customer shape that exposes one of those names can fill the header. Printing and emailing
 * always save first and go on only when `_lastAcceptedOrderId` holds a non-empty Guid afterwards.
 * Each database helper opens its own short-lived context from a freshly resolved connection
 * string.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Infrastructure.Configuration;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Views.MasterData;
using RetailERP.Presentation.BackOffice.Views.Shared;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Sales
{
    public partial class SalesOrderView : UserControl
    {
        /// <summary>
        /// Returns the reloaded customer object for a newly created customer, or null if the dialog
        /// is cancelled or any step throws. It inserts the dialog's DTO, reloads the customer list
        /// and picks the row whose code matches the one just entered, so the caller gets the same
        /// object shape that `LoadCustomersAsync` produces.
        /// </summary>
        private async Task<object?> CreateNewCustomerFlowAsync(Window owner, string? presetCode)
        {
            try
            {
                var dialog = new CreateCustomerDialog
                {
                    Owner = owner,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                // Pre-fill the typed code if present (useful when searching by code/name)
                TryPrefillCreateCustomerDialogCode(dialog, presetCode);

                // `ShowDialog` returns a nullable bool, so both false and null count as cancel; a
                // true result with no `Result` also returns null.
                if (dialog.ShowDialog() != true || dialog.Result is null)
                    return null;

                await CreateCustomerInDatabaseAsync(dialog.Result);

                var customers = await LoadCustomersAsync();
                // The first match in newest-first order wins. The comparison trims both sides and
                // ignores case, so " c100 " matches "C100". `??` only skips null: an empty
                // CustomerCode is kept rather than falling back to Code, and it then fails the
                // blank check.
                return customers.FirstOrDefault(c =>
                {
                    var account =
                        GetStringByName(c, "CustomerCode") ??
                        GetStringByName(c, "Code") ??
                        GetStringByName(c, "Account");

                    return !string.IsNullOrWhiteSpace(account)
                           && string.Equals(account.Trim(), dialog.Result.CustomerCode.Trim(), StringComparison.OrdinalIgnoreCase);
                });
            }
            catch (Exception ex)
            {
                // `ex.ToString()` shows the exception type, message and stack trace, not just the
                // message.
                MessageBox.Show(ex.ToString(), "Create Customer Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Looks up an instance field named TxtCode, public or not, on the dialog. If the field is
        /// missing or is not a TextBox, nothing happens, and any reflection error is swallowed.
        /// </summary>
        private static void TryPrefillCreateCustomerDialogCode(
            CreateCustomerDialog dialog,
            string? presetCode)
        {
            if (string.IsNullOrWhiteSpace(presetCode))
                return;

            try
            {
                var field = dialog.GetType().GetField(
                    "TxtCode",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (field?.GetValue(dialog) is TextBox box)
                {
                    box.Text = presetCode.Trim();
                    // Selecting the prefilled text means the first keystroke replaces it instead
                    // of appending.
                    box.SelectAll();
                }
            }
            catch
            {
                // ignore; best effort
            }
        }

        /// <summary>
        /// Each header box takes the first candidate property that is non-blank, trimmed, or an
        /// empty string if none is. For example, a customer with no CustomerCode and Account "  A-7
        /// " shows "A-7" in txtAccount.
        /// </summary>
        private void PopulateHeaderFromCustomer(object customer)
        {
            txtAccount.Text = FirstNonEmpty(
                GetStringByName(customer, "CustomerCode"),
                GetStringByName(customer, "Account"),
                GetStringByName(customer, "AccountNumber"),
                GetStringByName(customer, "CustomerNumber"),
                GetStringByName(customer, "Code"));

            txtName.Text = FirstNonEmpty(
                GetStringByName(customer, "DisplayName"),
                GetStringByName(customer, "Name"),
                GetStringByName(customer, "CustomerName"));

            txtAddress.Text = FirstNonEmpty(
                GetStringByName(customer, "Address"),
                GetStringByName(customer, "PostalAddress"),
                GetStringByName(customer, "StreetAddress"));

            // Code is a candidate here and also for txtAccount, so a customer exposing only Code
            // shows the same value in both boxes.
            txtCode.Text = FirstNonEmpty(
                GetStringByName(customer, "CityCode"),
                GetStringByName(customer, "PostalCode"),
                GetStringByName(customer, "Code"));

            var phone = FirstNonEmpty(
                GetStringByName(customer, "Phone"),
                GetStringByName(customer, "ContactNumber"),
                GetStringByName(customer, "Telephone"),
                GetStringByName(customer, "Tel"));

            var email = FirstNonEmpty(
                GetStringByName(customer, "Email"),
                GetStringByName(customer, "EmailAddress"));

            var memo = BuildContactLine(phone, email);
            // `BuildContactLine` already returns an empty string when both parts are blank; this
            // keeps the box empty in that case.
            txtMemo.Text = string.IsNullOrWhiteSpace(memo) ? string.Empty : memo;

            var repCode = FirstNonEmpty(
                GetStringByName(customer, "RepCode"),
                GetStringByName(customer, "SalesRep"),
                GetStringByName(customer, "Rep"));
            txtRepCode.Text = string.IsNullOrWhiteSpace(repCode) ? string.Empty : repCode;

            var repName = FirstNonEmpty(
                GetStringByName(customer, "RepName"),
                GetStringByName(customer, "SalesRepName"),
                GetStringByName(customer, "RepresentativeName"),
                GetStringByName(customer, "RepDescription"),
                GetStringByName(customer, "SalesRepDescription"));
            txtRepName.Text = string.IsNullOrWhiteSpace(repName) ? string.Empty : repName;

            // TERMS is customer/ordre-specifik ved opsætning. Alternative må ikke auto-udfyldes.
            var terms = GetStringByName(customer, "Terms");
            txtTerms.Text = string.IsNullOrWhiteSpace(terms) ? string.Empty : terms.Trim();

            // A property that exists but cannot be read as a decimal yields null, so the chain
            // moves on to the next name.
            var debtorDiscount =
                GetDecimalByName(customer, "DebtorDiscountPercent") ??
                GetDecimalByName(customer, "DebtorDiscount") ??
                GetDecimalByName(customer, "Discount");

            // Formatted with two decimals in the invariant culture, so 12.5 becomes "12.50". A
            // missing value shows "0.00".
            txtDebtorDiscount.Text = debtorDiscount?.ToString("0.00", CultureInfo.InvariantCulture) ?? "0.00";

            var creditBalance =
                GetDecimalByName(customer, "Balance") ??
                GetDecimalByName(customer, "CreditBalance") ??
                GetDecimalByName(customer, "CreditBalances");

            txtCreditBalances.Text = creditBalance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "0.00";

            // Guards against the delivery controls not existing yet, for example if this runs
            // before the visual tree is fully built.
            if (chkDelivery != null && txtDeliveryAddress != null)
            {
                if (chkDelivery.IsChecked == true)
                {
                    txtDeliveryAddress.Visibility = Visibility.Visible;
                    // Only a blank delivery box is filled, so an address typed by hand survives
                    // picking another customer. With no delivery property it falls back to the
                    // billing address just set in txtAddress.
                    if (string.IsNullOrWhiteSpace(txtDeliveryAddress.Text))
                    {
                        var delivery = FirstNonEmpty(
                            GetStringByName(customer, "DeliveryAddress"),
                            GetStringByName(customer, "DeliveryAddress1"),
                            GetStringByName(customer, "ShipToAddress"),
                            GetStringByName(customer, "ShippingAddress"));
                        txtDeliveryAddress.Text = string.IsNullOrWhiteSpace(delivery) ? (txtAddress.Text ?? string.Empty) : delivery;
                    }
                }
                else
                {
                    // Clearing the text while unchecked means the next call with the box checked
                    // fills it again from the customer.
                    txtDeliveryAddress.Visibility = Visibility.Collapsed;
                    txtDeliveryAddress.Text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Joins the parts that are present after trimming: ("555", "a@b") gives "TEL: 555  EMAIL:
        /// a@b", ("555", null) gives "TEL: 555", and (null, " ") gives an empty string.
        /// </summary>
        private static string BuildContactLine(string? phone, string? email)
        {
            phone = phone?.Trim() ?? string.Empty;
            email = email?.Trim() ?? string.Empty;
            if (phone.Length == 0 && email.Length == 0)
                return string.Empty;
            if (phone.Length > 0 && email.Length > 0)
                return $"TEL: {phone}  EMAIL: {email}";
            if (phone.Length > 0)
                return $"TEL: {phone}";
            return $"EMAIL: {email}";
        }

        /// <summary>
        /// True when any non-blank value, trimmed, equals the trimmed term ignoring case. A blank
        /// term never matches.
        /// </summary>
        private static bool StringEqualsAny(string term, params string?[] values)
        {
            var effectiveTerm = term?.Trim() ?? string.Empty;
            if (effectiveTerm.Length == 0)
                return false;

            foreach (var value in values)
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                if (string.Equals(value.Trim(), effectiveTerm, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// As an async void handler, any exception escaping here would go unobserved, so everything
        /// is caught and shown. If the save leaves no accepted id, nothing is printed. If printing
        /// throws, `CloseOrAbortSalesOrder` is skipped and the form stays open.
        /// </summary>
        private async void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SaveSalesOrderAsync();
                if (_lastAcceptedOrderId == Guid.Empty)
                    return;

                await PrintDocumentAsync(_lastAcceptedOrderId);
                CloseOrAbortSalesOrder();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Sales Order Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same save-then-check sequence as printing, but the form is not closed
        /// afterwards.
        /// </summary>
        private async void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SaveSalesOrderAsync();
                if (_lastAcceptedOrderId == Guid.Empty)
                    return;

                var payload = await BuildEmailPayloadAsync(_lastAcceptedOrderId);
                // Falls back to the application's main window when this control is not hosted in a
                // window, so the email UI still has an owner.
                var owner = Window.GetWindow(this) ?? System.Windows.Application.Current.MainWindow;
                // The payload is nullable and is passed on unchanged.
                await DocumentEmailUi.SendAsync(owner, payload);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Sales Order Email Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Both output steps are virtual so a derived view can replace how a saved order is printed
        /// or exported for email.
        /// </summary>
        protected virtual Task PrintDocumentAsync(Guid documentId)
            => DocumentPrintService.PrintSalesOrderAsync(documentId);

        protected virtual Task<DocumentEmailPayload?> BuildEmailPayloadAsync(Guid documentId)
            => DocumentEmailExport.BuildSalesOrderAsync(documentId);

        // ----------------------------
        // DB helpers
        // ----------------------------
        private static string ResolveConnectionString()
        {
            // Passes no configured string, so resolution depends only on the resolver's logic for
            // the application base directory.
            return RetailErpConnectionStringResolver.Resolve(
                configuredConnectionString: null,
                baseDirectory: AppContext.BaseDirectory);
        }

        /// <summary>
        /// Each call builds and disposes its own context. Rows are read without change tracking and
        /// capped at the 5000 most recently created, so older customers are not in the list. They
        /// are returned as objects for the reflection-based readers.
        /// </summary>
        private static async Task<List<object>> LoadCustomersAsync()
        {
            var connectionString = ResolveConnectionString();
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);
            var rows = await db.Customers.AsNoTracking()
                .OrderByDescending(c => c.CreatedUtc)
                .Take(5000)
                .ToListAsync();
            return rows.Cast<object>().ToList();
        }

        /// <summary>
        /// Tries an exact trimmed, case-insensitive match on code and name candidates first, then a
        /// case-insensitive substring match on the untrimmed values. An empty or all-space term
        /// becomes "" and matches any customer with a non-blank candidate, since `IndexOf("")`
        /// returns 0.
        /// </summary>
        private static bool CustomerMatchesTerm(object customer, string term)
        {
            var needle = term.Trim();

            var candidates = new[]
            {
                GetStringByName(customer, "CustomerCode"),
                GetStringByName(customer, "Account"),
                GetStringByName(customer, "AccountNumber"),
                GetStringByName(customer, "CustomerNumber"),
                GetStringByName(customer, "Code"),
                GetStringByName(customer, "DisplayName"),
                GetStringByName(customer, "Name"),
                GetStringByName(customer, "CustomerName")
            };

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                if (string.Equals(candidate.Trim(), needle, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                    continue;

                if (candidate.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or an empty string, never null.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// The two normalisers differ only for blank input: the required form gives an empty string
        /// and the optional form gives null. For example, " ab " gives "AB" in both.
        /// </summary>
        private static string NormalizeUpperRequired(string? input)
        {
            return string.IsNullOrWhiteSpace(input) ? string.Empty : input.Trim().ToUpperInvariant();
        }

        private static string? NormalizeUpperOptional(string? input)
        {
            return string.IsNullOrWhiteSpace(input) ? null : input.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Finds a public instance property with a case-insensitive name and returns its value's
        /// `ToString()`. A null object, a missing or unreadable property, or any error such as an
        /// ambiguous name or a throwing getter all yield null.
        /// </summary>
        private static string? GetStringByName(object obj, string propertyName)
        {
            if (obj == null)
                return null;

            try
            {
                var prop = obj.GetType().GetProperty(
                    propertyName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

                if (prop == null || !prop.CanRead)
                    return null;

                var value = prop.GetValue(obj);
                return value?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts either a real Guid or any value whose string form parses as a Guid. Everything
        /// else, and any reflection error, gives null.
        /// </summary>
        private static Guid? GetGuidByName(object obj, string propertyName)
        {
            try
            {
                var prop = obj.GetType().GetProperty(propertyName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.IgnoreCase);

                if (prop == null || !prop.CanRead)
                    return null;

                var val = prop.GetValue(obj);
                if (val == null) return null;

                if (val is Guid g) return g;
                if (Guid.TryParse(val.ToString(), out var parsed)) return parsed;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns decimal values directly. Otherwise it formats the value with the invariant
        /// culture and parses it back, then retries with the current culture. For example, a double
        /// 12.5 becomes "12.5" and then 12.5m. Unparseable values and errors give null.
        /// </summary>
        private static decimal? GetDecimalByName(object obj, string propertyName)
        {
            try
            {
                var prop = obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (prop == null || !prop.CanRead)
                    return null;

                var value = prop.GetValue(obj);
                if (value == null)
                    return null;

                if (value is decimal d)
                    return d;

                if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                        NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out var parsedInvariant))
                {
                    return parsedInvariant;
                }

                if (decimal.TryParse(Convert.ToString(value, CultureInfo.CurrentCulture),
                        NumberStyles.Number,
                        CultureInfo.CurrentCulture,
                        out var parsedCurrent))
                {
                    return parsedCurrent;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts one new active customer with a fresh Id and the current UTC time as CreatedUtc;
        /// the load order depends on that timestamp. Required text fields are trimmed, and a blank
        /// Email or Phone is stored as null rather than as an empty string.
        /// </summary>
        private static async Task CreateCustomerInDatabaseAsync(CreateCustomerDto dto)
        {
            var connectionString = ResolveConnectionString();
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

            var entity = new RetailERP.Infrastructure.Persistence.CustomerEntity
            {
                Id = Guid.NewGuid(),
                IsActive = true,
                CreatedUtc = DateTime.UtcNow,

                CustomerCode = dto.CustomerCode.Trim(),
                DisplayName = dto.DisplayName.Trim(),
                Address = dto.Address.Trim(),
                CityCode = dto.CityCode.Trim(),
                Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim(),
                Phone = string.IsNullOrWhiteSpace(dto.Phone) ? null : dto.Phone.Trim()
            };

            db.Customers.Add(entity);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Each new line row is constructed with this view's `_vatState`.
        /// </summary>
        protected SalesOrderLineRow CreateLineRow()
        {
            return new SalesOrderLineRow(_vatState);
        }

        /// <summary>
        /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where
        /// banker's rounding would give 2.34.
        /// </summary>
        private static decimal Round2(decimal value)
        {
            return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Returns the value of the first name that resolves to a readable property, even if that
        /// value is null; later names are then not tried. Names whose lookup throws are skipped,
        /// and null comes back if none resolve.
        /// </summary>
        internal static object? GetFirstReadablePropertyValue(object instance, string[] propertyNames)
        {
            foreach (var propertyName in propertyNames)
            {
                try
                {
                    var prop = instance.GetType().GetProperty(
                        propertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);

                    if (prop != null && prop.CanRead)
                        return prop.GetValue(instance);
                }
                catch
                {
                    // try the next name
                }
            }

            return null;
        }

        /// <summary>
        /// Matches "CreateNew" after trimming, ignoring case, so " createnew " is true. A null
        /// value is false.
        /// </summary>
        internal static bool IsCreateNewAction(object? actionValue)
        {
            if (actionValue == null)
                return false;

            return string.Equals(actionValue.ToString()?.Trim(), "CreateNew", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Holds one quotation's number, date, customer, total and status, keyed by QuotationId;
        /// the strings default to empty rather than null.
        /// </summary>
        private sealed class QuotationImportRow
        {
            public Guid QuotationId { get; set; }
            public string QuotationNumber { get; set; } = string.Empty;
            public DateTime QuotationDate { get; set; }
            public string CustomerCode { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public decimal GrandTotal { get; set; }
            public string Status { get; set; } = string.Empty;
        }

        /// <summary>
        /// Immutable snapshot of a product's identity, pricing, category, barcode and active/VAT
        /// flags, compared by value as a record.
        /// </summary>
        private sealed record ProductLookupResult(
            Guid ProductId,
            string Sku,
            string Name,
            string Description,
            decimal Price,
            string Category,
            string Barcode,
            bool IsActive,
            bool VatApplicable);
    }
}
