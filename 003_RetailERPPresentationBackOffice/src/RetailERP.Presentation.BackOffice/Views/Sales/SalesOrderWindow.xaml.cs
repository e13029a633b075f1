using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesOrderWindow : Window
{
    private SalesOrderView? _view;

    public SalesOrderWindow()
    {
        InitializeComponent();
        Loaded += SalesOrderWindow_Loaded;
    }

    private void SalesOrderWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        Loaded -= SalesOrderWindow_Loaded;
        try
        {
            EnsureViewCreated();
        }
        catch
        {
            ViewHost.Content = null;
            _view = null;
        }
    }

    private void EnsureViewCreated()
    {
        if (_view != null) return;

        _view = new SalesOrderView();
        ViewHost.Content = _view;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
