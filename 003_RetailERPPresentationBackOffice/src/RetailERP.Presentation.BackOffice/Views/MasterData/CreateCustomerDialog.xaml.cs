/*
 * Collects the fields for a new customer and checks the required ones. When all are present, it
 * builds a CreateCustomerDto in Result and closes with DialogResult true. Cancel closes with false
 * and leaves Result null.
 */
using System;
using System.Linq;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.MasterData
{
    public partial class CreateCustomerDialog : Window
    {
        /// <summary>
        /// Stays null unless Save passes every check.
        /// </summary>
        public RetailERP.Application.Dtos.Customers.CreateCustomerDto? Result { get; private set; }

        public CreateCustomerDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => TxtCode.Focus();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Clearing first stops a message from an earlier failed save from lingering after this
            // attempt.
            StatusText.Text = string.Empty;

            var code = (TxtCode.Text ?? string.Empty).Trim();
            var name = (TxtName.Text ?? string.Empty).Trim();

            var a1 = (TxtAddr1.Text ?? string.Empty).Trim();
            var a2 = (TxtAddr2.Text ?? string.Empty).Trim();
            var a3 = (TxtAddr3.Text ?? string.Empty).Trim();
            var a4 = (TxtAddr4.Text ?? string.Empty).Trim();

            // Blank optional fields become null rather than empty, so the DTO carries null for
            // anything not entered.
            var cityCode = string.IsNullOrWhiteSpace(TxtCityCode.Text) ? null : TxtCityCode.Text.Trim();
            var contact = string.IsNullOrWhiteSpace(TxtContact.Text) ? null : TxtContact.Text.Trim();
            var email = string.IsNullOrWhiteSpace(TxtEmail.Text) ? null : TxtEmail.Text.Trim();
            var phone = string.IsNullOrWhiteSpace(TxtPhone.Text) ? null : TxtPhone.Text.Trim();
            var vat = string.IsNullOrWhiteSpace(TxtVat.Text) ? null : TxtVat.Text.Trim();
            var reg = string.IsNullOrWhiteSpace(TxtReg.Text) ? null : TxtReg.Text.Trim();

            if (string.IsNullOrWhiteSpace(code))
            {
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
            if (string.IsNullOrWhiteSpace(cityCode))
            {
                StatusText.Text = "City Code is required.";
                TxtCityCode.Focus();
                return;
            }

            // Blank address lines are dropped before joining with Environment.NewLine. For
            // example, lines A, empty, C and empty give A and C on two lines.
            var addrLines = new[] { a1, a2, a3, a4 }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            var address = string.Join(Environment.NewLine, addrLines);

            Result = new RetailERP.Application.Dtos.Customers.CreateCustomerDto(
                CustomerCode: code,
                DisplayName: name,
                Address: address,
                CityCode: cityCode,
                ContactName: contact,
                Email: email,
                Phone: phone,
                VatNumber: vat,
                RegistrationNumber: reg);

            DialogResult = true;
            Close();
        }
    }
}
