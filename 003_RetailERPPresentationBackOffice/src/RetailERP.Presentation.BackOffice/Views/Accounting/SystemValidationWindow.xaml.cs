/*
 * Runs an injected accounting validation check when the user asks and shows the outcome as a
 * coloured status badge, a summary sentence, a footer line and two bound lists of errors and
 * warnings. The constructor attaches help and shows a not-run state. The run handler awaits the
 * check, binds both lists, then fills in the status, summary and footer. Any exception instead
 * shows a failed state and a message box, and the button is turned back on either way.
 */
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Help;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using RetailERP.Application.Security;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Presentation.BackOffice.Security;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class SystemValidationWindow : Window
{
    private readonly RunSystemValidationCheck _runSystemValidationCheck;

    public SystemValidationWindow(RunSystemValidationCheck runSystemValidationCheck)
    {
        // The null check runs before InitializeComponent, so a missing dependency fails before any
        // UI is built.
        _runSystemValidationCheck = runSystemValidationCheck ?? throw new ArgumentNullException(nameof(runSystemValidationCheck));

        InitializeComponent();
        HelpContextHelper.Attach(this, "month-end-howto");
        // Clears both list sources and sets placeholder text, so the window opens with no results
        // shown.
        SetNotRunState();
    }

    /// <summary>
    /// This async void handler must catch its own exceptions, because no caller awaits it to
    /// observe them.
    /// </summary>
    private async void BtnRunValidation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabling the button stops a second run from starting while the first is awaited;
            // the finally block turns it back on after success or failure.
            BtnRunValidation.IsEnabled = false;
            TxtFooter.Text = "Running validation checks...";

            // With CancellationToken.None, a run cannot be cancelled from this window once
            // started.
            var result = await _runSystemValidationCheck.ExecuteAsync(CancellationToken.None);

            ErrorsListBox.ItemsSource = result.Errors;
            WarningsListBox.ItemsSource = result.Warnings;

            // The badge depends only on IsReady, while the summary and footer come from the error
            // and warning counts.
            ApplyStatus(result);
            ApplySummary(result);
            ApplyFooter(result);
        }
        catch (Exception ex)
        {
            // Clears the lists as well, so results from an earlier successful run are not left
            // beside the FAILED badge.
            TxtStatus.Text = "FAILED";
            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(97, 97, 97));
            TxtSummary.Text = "Validation could not be completed due to an unexpected error.";
            TxtFooter.Text = ex.Message;
            ErrorsListBox.ItemsSource = null;
            WarningsListBox.ItemsSource = null;

            MessageBox.Show(
                this,
                "System validation failed." + Environment.NewLine + Environment.NewLine + ex.Message,
                "System Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            BtnRunValidation.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SetNotRunState()
    {
        TxtStatus.Text = "NOT RUN";
        StatusBadge.Background = new SolidColorBrush(Color.FromRgb(117, 117, 117));
        TxtSummary.Text = "Run validation to check whether the accounting system is ready for pilot use.";
        TxtFooter.Text = "Validation has not been run yet.";
        ErrorsListBox.ItemsSource = null;
        WarningsListBox.ItemsSource = null;
    }

    private void ApplyStatus(RunSystemValidationCheck.Result result)
    {
        if (result.IsReady)
        {
            TxtStatus.Text = "READY";
            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        }
        else
        {
            TxtStatus.Text = "NOT READY";
            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        }
    }

    private void ApplySummary(RunSystemValidationCheck.Result result)
    {
        // The three ifs plus the final statement cover every mix of zero and nonzero counts. For
        // example, 0 errors and 3 warnings gives the "with 3 warning(s)" text, and 2 errors with 1
        // warning falls through to the last line.
        if (result.Errors.Count == 0 && result.Warnings.Count == 0)
        {
            TxtSummary.Text = "System validation completed successfully. No blocking errors or warnings were found.";
            return;
        }

        if (result.Errors.Count == 0 && result.Warnings.Count > 0)
        {
            TxtSummary.Text = $"System validation completed successfully with {result.Warnings.Count} warning(s). Pilot readiness is acceptable, but the warnings should be reviewed.";
            return;
        }

        if (result.Errors.Count > 0 && result.Warnings.Count == 0)
        {
            TxtSummary.Text = $"System validation completed with {result.Errors.Count} blocking error(s). The system is not ready for pilot use until these issues are resolved.";
            return;
        }

        TxtSummary.Text = $"System validation completed with {result.Errors.Count} blocking error(s) and {result.Warnings.Count} warning(s). The blocking issues must be resolved before pilot use.";
    }

    private void ApplyFooter(RunSystemValidationCheck.Result result)
    {
        var sb = new StringBuilder();
        // For example, 2 errors and 1 warning give "Validation completed. Errors: 2 | Warnings: 1
        // | First blocking issue: " followed by the first error's Code. Errors take precedence
        // over warnings here.
        sb.Append($"Validation completed. Errors: {result.Errors.Count} | Warnings: {result.Warnings.Count}");

        if (result.Errors.Count > 0)
        {
            // If the first entry is null, nothing is added after the counts.
            var firstError = result.Errors.FirstOrDefault();
            if (firstError != null)
                sb.Append($" | First blocking issue: {firstError.Code}");
        }
        else if (result.Warnings.Count > 0)
        {
            var firstWarning = result.Warnings.FirstOrDefault();
            if (firstWarning != null)
                sb.Append($" | First warning: {firstWarning.Code}");
        }
        else
        {
            sb.Append(" | System is ready.");
        }

        TxtFooter.Text = sb.ToString();
    }
}
