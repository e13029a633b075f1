/*
 * Shows a modal prompt saying an item code was not found and lets the user choose to search,
 * create, or cancel. Each button handler stores its choice in Result, sets DialogResult (true for
 * Search or Create, false for Cancel) and closes the window. Callers read Result after ShowDialog
 * returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing
{
    public sealed class ProductLookupActionDialog : Window
    {
        public enum LookupAction { Search, Create, Cancel }
        /// <summary>
        /// Starts as Cancel, so closing from the title bar without pressing a button still reports
        /// Cancel.
        /// </summary>
        public LookupAction Result { get; private set; } = LookupAction.Cancel;

        public ProductLookupActionDialog(string itemCode, Window owner)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Title = "Product Lookup";
            ResizeMode = ResizeMode.NoResize;
            // The window sizes itself to its text and buttons, and MinWidth keeps it at least 340
            // wide when the item code is short.
            SizeToContent = SizeToContent.WidthAndHeight;
            MinWidth = 340;
            ShowInTaskbar = false;

            var panel = new StackPanel { Margin = new Thickness(20) };
            Content = panel;

            panel.Children.Add(new TextBlock
            {
                Text = $"Item '{itemCode}' was not found.",
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 6)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "What would you like to do?",
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 16)
            });

            var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            panel.Children.Add(btnRow);

            var btnSearch = new Button { Content = "Search", Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0), IsDefault = false };
            btnSearch.Click += (_, __) => { Result = LookupAction.Search; DialogResult = true; Close(); };
            btnRow.Children.Add(btnSearch);

            var btnCreate = new Button { Content = "Create", Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0) };
            btnCreate.Click += (_, __) => { Result = LookupAction.Create; DialogResult = true; Close(); };
            btnRow.Children.Add(btnCreate);

            // IsCancel lets the Escape key act on this button.
            var btnCancel = new Button { Content = "Cancel", Width = 90, Height = 28, IsCancel = true };
            btnCancel.Click += (_, __) => { Result = LookupAction.Cancel; DialogResult = false; Close(); };
            btnRow.Children.Add(btnCancel);

            // Focus is set in Loaded because the buttons cannot take keyboard focus until the
            // window is shown, so Search starts focused.
            Loaded += (_, __) => btnSearch.Focus();
        }
    }
}
