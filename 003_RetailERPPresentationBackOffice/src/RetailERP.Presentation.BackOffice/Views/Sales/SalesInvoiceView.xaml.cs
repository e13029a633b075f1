/*
 * WPF user control code-behind; its constructor only builds the markup-declared layout.
 */
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class SalesInvoiceView : UserControl
{
    public SalesInvoiceView()
    {
        // Controls named in the XAML are null until this call runs.
        InitializeComponent();
    }
}
