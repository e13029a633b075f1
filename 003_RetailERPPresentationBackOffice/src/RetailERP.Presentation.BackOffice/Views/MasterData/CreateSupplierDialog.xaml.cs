/*
 * Collects a new supplier from the form and, if code and name are present, stores it in Result and
 * closes with a true dialog result. Code and name are trimmed; every optional field becomes null
 * when blank, otherwise it is trimmed.
 */
using System;
using System.Windows;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Suppliers;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

public partial class CreateSupplierDialog : Window
{
    /// <summary>
    /// Remains null unless Save passes validation, so the caller should read it only after a true
    /// dialog result.
    /// </summary>
    public CreateSupplierDto? Result { get; private set; }

    public CreateSupplierDialog()
    {
        InitializeComponent();
        // The cursor starts in the code box, the first field checked on save.
        TxtCode.Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The Text values are null-coalesced before trimming, so whitespace-only input ends up
        // empty and fails the checks below.
        var code = (TxtCode.Text ?? string.Empty).Trim();
        var name = (TxtName.Text ?? string.Empty).Trim();

        // Blank optional fields become null rather than empty strings.
        var addr1 = string.IsNullOrWhiteSpace(TxtAddr1.Text) ? null : TxtAddr1.Text.Trim();
        var addr2 = string.IsNullOrWhiteSpace(TxtAddr2.Text) ? null : TxtAddr2.Text.Trim();
        var addr3 = string.IsNullOrWhiteSpace(TxtAddr3.Text) ? null : TxtAddr3.Text.Trim();
        var addr4 = string.IsNullOrWhiteSpace(TxtAddr4.Text) ? null : TxtAddr4.Text.Trim();
        var city = string.IsNullOrWhiteSpace(TxtCity.Text) ? null : TxtCity.Text.Trim();

        var contact = string.IsNullOrWhiteSpace(TxtContact.Text) ? null : TxtContact.Text.Trim();
        var email = string.IsNullOrWhiteSpace(TxtEmail.Text) ? null : TxtEmail.Text.Trim();
        var phone = string.IsNullOrWhiteSpace(TxtPhone.Text) ? null : TxtPhone.Text.Trim();

        var vat = string.IsNullOrWhiteSpace(TxtVat.Text) ? null : TxtVat.Text.Trim();
        var reg = string.IsNullOrWhiteSpace(TxtReg.Text) ? null : TxtReg.Text.Trim();

        // Code is checked before name, so with both missing only the code message shows, and focus
        // returns to the first bad field.
        if (string.IsNullOrWhiteSpace(code))
        {
            MessageBox.Show("Supplier Code required");
            TxtCode.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Company Name required");
            TxtName.Focus();
            return;
        }

        // Payment terms come from SupplierPaymentTerms.ParseTermsDays, given the raw text and 30.
        Result = new CreateSupplierDto(
            SupplierCode: code,
            DisplayName: name,
            AddressLine1: addr1,
            AddressLine2: addr2,
            AddressLine3: addr3,
            AddressLine4: addr4,
            CityCode: city,
            ContactName: contact,
            Email: email,
            Phone: phone,
            VatNumber: vat,
            CompanyRegistrationNumber: reg,
            PaymentTermsDays: SupplierPaymentTerms.ParseTermsDays(
                TxtPaymentTerms.Text,
                30));

        // Result is set just before this, so a true dialog result always comes with a filled
        // Result.
        DialogResult = true;
        Close();
    }
}
