/*
 * Shows a supplier's current details for editing and, on Save, packs the edited values into an
 * `UpdateSupplierDto` exposed through `Result`. The constructor fills the text boxes and status
 * label, the two status buttons flip a private active flag, and Save validates the name before
 * building the DTO. A caller would check for a `true` dialog result before reading `Result`;
 * `SupplierId` is kept on the window and is not part of the DTO.
 */
using System;
using System.Windows;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Suppliers;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

public partial class EditSupplierDialog : Window
{
    /// <summary>
    /// Holds the status that Save will write; it starts from the constructor argument and changes
    /// only through the Active/Inactive buttons.
    /// </summary>
    private bool _isActive;

    public Guid SupplierId { get; }
    /// <summary>
    /// Stays null unless Save gets past the name check; Cancel leaves it unset.
    /// </summary>
    public UpdateSupplierDto? Result { get; private set; }

    public EditSupplierDialog(
        Guid supplierId,
        string? supplierCode,
        string? displayName,
        string? address1,
        string? address2,
        string? address3,
        string? address4,
        string? cityCode,
        string? contactName,
        string? email,
        string? phone,
        string? vatNumber,
        string? registrationNumber,
        int paymentTermsDays,
        bool isActive)
    {
        // Must run before any control is touched, because it creates the named text boxes that the
        // following lines fill.
        InitializeComponent();

        SupplierId = supplierId;
        _isActive = isActive;

        TxtCode.Text = supplierCode ?? string.Empty;
        TxtName.Text = displayName ?? string.Empty;

        TxtAddr1.Text = address1 ?? string.Empty;
        TxtAddr2.Text = address2 ?? string.Empty;
        TxtAddr3.Text = address3 ?? string.Empty;
        TxtAddr4.Text = address4 ?? string.Empty;

        TxtCity.Text = cityCode ?? string.Empty;

        TxtContact.Text = contactName ?? string.Empty;
        TxtEmail.Text = email ?? string.Empty;
        TxtPhone.Text = phone ?? string.Empty;

        TxtVat.Text = vatNumber ?? string.Empty;
        TxtReg.Text = registrationNumber ?? string.Empty;

        // Zero or negative terms show the default instead, for example 0 becomes "30" and 45 stays
        // "45"; invariant culture keeps the digits plain.
        TxtPaymentTerms.Text = paymentTermsDays > 0
            ? paymentTermsDays.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : 30.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Without this call the status label would stay empty until a button is pressed.
        ApplyStatusVisual();

        TxtName.Focus();
        TxtName.SelectAll();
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
        // Setting `DialogResult` on a window opened with `ShowDialog` ends the dialog; the caller
        // sees `false`.
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The name is only trimmed, never nulled, so the blank check below can catch
        // whitespace-only input.
        var name = (TxtName.Text ?? string.Empty).Trim();

        // Optional fields that are blank or whitespace-only become null instead of empty strings;
        // other values are trimmed.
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

        // On failure the dialog stays open, `Result` is untouched and focus returns to the name
        // box.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Company Name required");
            TxtName.Focus();
            return;
        }

        // Payment terms text goes to `SupplierPaymentTerms.ParseTermsDays` with 30 as the second
        // argument, the same default the constructor shows.
        Result = new UpdateSupplierDto(
            DisplayName: name,
            Email: email,
            Phone: phone,
            IsActive: _isActive,
            AddressLine1: addr1,
            AddressLine2: addr2,
            AddressLine3: addr3,
            AddressLine4: addr4,
            CityCode: city,
            ContactName: contact,
            VatNumber: vat,
            CompanyRegistrationNumber: reg,
            PaymentTermsDays: SupplierPaymentTerms.ParseTermsDays(
                TxtPaymentTerms.Text,
                30));

        // Set only after `Result` is built, so a `true` dialog result always comes with a DTO.
        DialogResult = true;
        Close();
    }
}
