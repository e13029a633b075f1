/*
 * Hosts a JournalEntriesView in the window's Root grid, built in code after InitializeComponent so
 * Root exists, and stretched to fill row 0.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class JournalEntriesWindow : Window
{
    public JournalEntriesWindow()
    {
        InitializeComponent();
        var view = new JournalEntriesView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        Grid.SetRow(view, 0);
        Root.Children.Add(view);
    }
}
