/*
 * Hosts a sales order view in the window, built in the constructor and retried on load only if
 * missing; a failure at load leaves the host empty.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesOrderWindow : Window
{
    private SalesOrderView? _view;

    public SalesOrderWindow()
    {
        InitializeComponent();
        EnsureViewCreated();
        Loaded += SalesOrderWindow_Loaded;
    }

    private void SalesOrderWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribes first so the handler runs on the first load only.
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

    protected void EnsureViewCreated()
    {
        // Returns early when a view already exists.
        if (_view != null) return;

        _view = CreateView();
        ViewHost.Content = _view;
    }

    protected virtual SalesOrderView CreateView() => new SalesOrderView();

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
