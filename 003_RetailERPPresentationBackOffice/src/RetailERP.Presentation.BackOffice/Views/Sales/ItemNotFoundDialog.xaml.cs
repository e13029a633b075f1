/*
 * Modal prompt for an item code that matched nothing. Each button stores a choice in Choice, sets
 * DialogResult and closes the window, so the caller reads Choice once ShowDialog returns.
 */
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class ItemNotFoundDialog : Window
{
    public ItemNotFoundChoice Choice { get; private set; }

    public ItemNotFoundDialog(string itemCode)
    {
        InitializeComponent();
        TxtMessage.Text = $"Item not found: {itemCode}";
    }

    private void Retype_Click(object sender, RoutedEventArgs e)
    {
        Choice = ItemNotFoundChoice.Retype;
        DialogResult = true;
        Close();
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        Choice = ItemNotFoundChoice.CreateNewItem;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = ItemNotFoundChoice.Cancel;
        // Only Cancel makes ShowDialog return false; Retype and create-new both return true, so
        // callers must check Choice to tell those two apart.
        DialogResult = false;
        Close();
    }
}
