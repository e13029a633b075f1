/*
 * A two-button dialog: run setup sets RunCompanySetupRequested and DialogResult true, while exit
 * sets both false. Both buttons close the window.
 */
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Setup;

public partial class FirstRunSetupWindow : Window
{
    public bool RunCompanySetupRequested { get; private set; }

    public FirstRunSetupWindow()
    {
        InitializeComponent();
    }

    private void RunCompanySetup_Click(object sender, RoutedEventArgs e)
    {
        RunCompanySetupRequested = true;
        DialogResult = true;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        RunCompanySetupRequested = false;
        DialogResult = false;
        Close();
    }
}
