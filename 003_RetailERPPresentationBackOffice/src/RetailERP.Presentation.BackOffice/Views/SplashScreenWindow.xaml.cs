using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RetailERP.Presentation.BackOffice.Views;

/// <summary>
/// Startup splash with a status label and progress bar so the user can see where the app is.
/// </summary>
public partial class SplashScreenWindow : Window
{
    public SplashScreenWindow()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
        txtVersion.Text = $"Version {version}";
        txtCopyright.Text = $"© {DateTime.Now.Year} Example Retail Systems  ·  www.retailsystems.example  ·  Proudly South African";
    }

    /// <summary>
    /// Call on the UI thread; the empty Background invoke lets queued rendering run first.
    /// </summary>
    public void SetStatus(string message, int progress)
    {
        txtStatus.Text = message;
        progressBar.Value = progress;
        // Force a render so the splash never feels frozen between steps.
        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));
    }
}
