/*
 * Shows a list of quotation rows in a grid and lets the user pick one. OK or a double-click on the
 * grid stores the selected row's QuotationId and closes the dialog through DialogCloseHelper with
 * a true result. Cancel closes it through the helper's cancel path. Callers read
 * SelectedQuotationId after the dialog closes; it stays null unless a row was accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Views.Sales;

public partial class QuotationResultsDialog : Window
{
    public Guid? SelectedQuotationId { get; private set; }

    public QuotationResultsDialog(
        IEnumerable<QuotationResultRow> results)
    {
        InitializeComponent();
        // A null sequence becomes an empty list, and the list is kept so the Loaded handler can
        // check its count.
        var rows = (results ?? Array.Empty<QuotationResultRow>()).ToList();
        grdResults.ItemsSource = rows;
        Loaded += (_, _) =>
        {
            // The first row is preselected so OK can accept it without a click; an empty grid gets
            // no selection.
            if (rows.Count > 0)
            {
                grdResults.SelectedIndex = 0;
            }
            grdResults.Focus();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        AcceptCurrent();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogCloseHelper.CloseCancelled(this);
    }

    private void grdResults_MouseDoubleClick(
        object sender, MouseButtonEventArgs e)
    {
        AcceptCurrent();
    }

    private void AcceptCurrent()
    {
        // With nothing selected, accepting does nothing and the dialog stays open.
        if (grdResults.SelectedItem is not QuotationResultRow row)
        {
            return;
        }
        SelectedQuotationId = row.QuotationId;
        DialogCloseHelper.Close(this, true);
    }

    public sealed class QuotationResultRow
    {
        public Guid QuotationId { get; init; }

        public string QuotationNumber { get; init; } = string.Empty;

        public string QuotationDateText { get; init; } = string.Empty;

        public string CustomerName { get; init; } = string.Empty;

        public string CustomerCode { get; init; } = string.Empty;

        public string Reference { get; init; } = string.Empty;
    }
}
