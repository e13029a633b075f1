/*
 * A WPF modal window that edits one customer: the constructor prefills text boxes from the given
 * values and splits the stored address into up to four lines, and two buttons toggle a private
 * active flag that is shown as text. Save trims and checks the input, joins the non-blank address
 * lines, and only on success stores an UpdateCustomerDto in Result and closes with DialogResult
 * true. Cancel closes with false and leaves Result null.
 */
using System;
using System.Linq;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.MasterData
{
    public partial class EditCustomerDialog : Window
    {
        /// <summary>
        /// Current status. Only the two status buttons change it after construction, and Save
        /// copies it into the DTO.
        /// </summary>
        private bool _isActive;

        public Guid CustomerId { get; }
        /// <summary>
        /// Null until Save passes every required check; it is assigned just before DialogResult
        /// becomes true.
        /// </summary>
        public RetailERP.Application.Dtos.Customers.UpdateCustomerDto? Result { get; private set; }

        public EditCustomerDialog(
            Guid customerId,
            string customerCode,          // Code
            string displayName,           // Name
            string address,               // Combined address (lines 1..4) stored as \r\n lines
            string cityCode,
            string contactName,
            string email,
            string phone,
            string vatNumber,
            string registrationNumber,
            bool isActive)                // Active status
        {
            InitializeComponent();

            CustomerId = customerId;
            _isActive = isActive;

            // Prefill fields from the row
            TxtCode.Text = customerCode ?? string.Empty;
            TxtName.Text = displayName ?? string.Empty;

            // Split 'address' by new lines to populate Addr1..Addr4
            var lines = (address ?? string.Empty)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

            // For example, "12 High St\r\nFloor 2" fills Addr1 and Addr2 and leaves Addr3 and
            // Addr4 blank. A null or empty address yields one empty element, so all four boxes are
            // blank. Any fifth or later line is dropped from the form.
            TxtAddr1.Text = lines.Length > 0 ? lines[0] : string.Empty;
            TxtAddr2.Text = lines.Length > 1 ? lines[1] : string.Empty;
            TxtAddr3.Text = lines.Length > 2 ? lines[2] : string.Empty;
            TxtAddr4.Text = lines.Length > 3 ? lines[3] : string.Empty;

            TxtCityCode.Text = cityCode ?? string.Empty;
            TxtContact.Text = contactName ?? string.Empty;
            TxtEmail.Text = email ?? string.Empty;
            TxtPhone.Text = phone ?? string.Empty;
            TxtVat.Text = vatNumber ?? string.Empty;
            TxtReg.Text = registrationNumber ?? string.Empty;

            // Shows the starting flag before the window appears, because the status text is only
            // updated through this method.
            ApplyStatusVisual();

            // Focus code first so the user can edit quickly
            TxtCode.Focus();
        }

        private void BtnSetActive_Click(object sender, RoutedEventArgs e)
        {
            _isActive = true;
            ApplyStatusVisual();
        }

        private void BtnSetInactive_Click(object sender, RoutedEventArgs e)
        {
            _isActive = false;
            ApplyStatusVisual();
        }

        private void ApplyStatusVisual()
        {
            TxtStatusValue.Text = _isActive ? "ACTIVE" : "INACTIVE";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Clears the message from an earlier failed attempt, so only the current result is
            // shown.
            StatusText.Text = string.Empty;

            // Collect values
            var code = (TxtCode.Text ?? string.Empty).Trim();
            var name = (TxtName.Text ?? string.Empty).Trim();

            var a1 = (TxtAddr1.Text ?? string.Empty).Trim();
            var a2 = (TxtAddr2.Text ?? string.Empty).Trim();
            var a3 = (TxtAddr3.Text ?? string.Empty).Trim();
            var a4 = (TxtAddr4.Text ?? string.Empty).Trim();

            // Optional fields become null when blank rather than an empty string. Code, name and
            // address lines stay as trimmed strings.
            var cityCode = string.IsNullOrWhiteSpace(TxtCityCode.Text) ? null : TxtCityCode.Text.Trim();
            var contact = string.IsNullOrWhiteSpace(TxtContact.Text) ? null : TxtContact.Text.Trim();
            var email = string.IsNullOrWhiteSpace(TxtEmail.Text) ? null : TxtEmail.Text.Trim();
            var phone = string.IsNullOrWhiteSpace(TxtPhone.Text) ? null : TxtPhone.Text.Trim();
            var vat = string.IsNullOrWhiteSpace(TxtVat.Text) ? null : TxtVat.Text.Trim();
            var reg = string.IsNullOrWhiteSpace(TxtReg.Text) ? null : TxtReg.Text.Trim();

            var isActive = _isActive;

            // Required validations
            if (string.IsNullOrWhiteSpace(code))
            {
                // The checks run in order and stop at the first failure. Only one message is
                // shown, focus moves to that box, and the window stays open.
                StatusText.Text = "Customer Code is required.";
                TxtCode.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                StatusText.Text = "Customer Name is required.";
                TxtName.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(a1))
            {
                StatusText.Text = "Address Line 1 is required.";
                TxtAddr1.Focus();
                return;
            }
            // cityCode is null when the box is blank, so this check is what makes the non-null
            // assertion on CityCode below hold.
            if (string.IsNullOrWhiteSpace(cityCode))
            {
                StatusText.Text = "City Code is required.";
                TxtCityCode.Focus();
                return;
            }

            // Build multi-line address from non-empty lines
            var addrLines = new[] { a1, a2, a3, a4 }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            // Blank lines are removed. For example, a1 "12 High St", a2 empty and a3 "Floor 2"
            // give two lines, so Floor 2 appears in Addr2 the next time the form is opened.
            var address = string.Join(Environment.NewLine, addrLines);

            // Prepare DTO
            Result = new RetailERP.Application.Dtos.Customers.UpdateCustomerDto(
                CustomerCode: code,
                DisplayName: name,
                Address: address,
                CityCode: cityCode!,
                ContactName: contact,
                Email: email,
                Phone: phone,
                VatNumber: vat,
                RegistrationNumber: reg,
                IsActive: isActive
            );

            // Setting DialogResult on a window opened with ShowDialog makes ShowDialog return this
            // value.
            DialogResult = true;
            Close();
        }
    }
}
