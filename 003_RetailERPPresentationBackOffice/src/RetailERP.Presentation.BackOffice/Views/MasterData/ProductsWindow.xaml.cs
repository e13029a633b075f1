/*
 * Shows a window whose ViewHost content is a new ProductsView.
 */
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.MasterData;

public partial class ProductsWindow : Window
{
    public ProductsWindow()
    {
        InitializeComponent();
        ViewHost.Content = new ProductsView();
    }
}
