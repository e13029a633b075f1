/*
 * Dialog window that shows the customer text that failed lookup and records whether the user chose
 * to retype, create a new customer or cancel, returning true from the dialog for the first two
 * choices.
 */
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class CustomerNotFoundDialog : Window
{
    /// <summary>
    /// If the window is closed from the title bar, no handler runs and Choice keeps the enum's
    /// default value.
    /// </summary>
    public CustomerNotFoundChoice Choice { get; private set; }

    public CustomerNotFoundDialog(string display)
    {
        InitializeComponent();
        TxtMessage.Text = $"Customer not found: {display}";
    }

    private void Retype_Click(object sender, RoutedEventArgs e)
    {
        Choice = CustomerNotFoundChoice.Retype;
        DialogResult = true;
        Close();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        Choice = CustomerNotFoundChoice.CreateNewCustomer;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = CustomerNotFoundChoice.Cancel;
        // Returning false lets callers treat this the same as closing the window.
        DialogResult = false;
        Close();
    }
}
