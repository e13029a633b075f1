/*
 * Shows a ready-made fixed document in a preview window whose bottom toolbar offers Print, Save
 * PDF and Close. The window never prints itself: Print and Close only set PrintRequested and
 * DialogResult, so a caller opens it with ShowDialog and reads PrintRequested afterwards. PDF
 * bytes come from an optional factory that runs only after the user has chosen a file, and any
 * failure there or in writing ends in an error message box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Printing;

public sealed class DocumentPrintPreviewWindow : Window
{
    private readonly FixedDocument _document;
    /// <summary>
    /// Optional; when null, the Save PDF button is disabled and SavePdf returns at once.
    /// </summary>
    private readonly Func<byte[]>? _pdfFactory;
    private readonly string _defaultPdfName;

    public bool PrintRequested { get; private set; }

    public DocumentPrintPreviewWindow(FixedDocument document, string title, Func<byte[]>? pdfFactory = null, string? defaultPdfName = null)
    {
        _document = document;
        _pdfFactory = pdfFactory;
        // A blank name falls back to the sanitized title, e.g. title "Invoice 12/3" becomes
        // "Invoice 12_3.pdf".
        _defaultPdfName = string.IsNullOrWhiteSpace(defaultPdfName)
            ? SanitizeFileName(title) + ".pdf"
            : defaultPdfName;
        Title = title;
        Width = 900;
        Height = 1100;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.WhiteSmoke;

        var panel = new DockPanel { LastChildFill = true, Margin = new Thickness(8) };

        // Bottom toolbar
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // IsDefault lets Enter trigger this button.
        var printButton = new Button
        {
            Content = "Print…",
            Width = 100,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        printButton.Click += (_, _) =>
        {
            PrintRequested = true;
            // Setting DialogResult closes the window; this only works when it was opened with
            // ShowDialog.
            DialogResult = true;
        };

        var saveButton = new Button
        {
            Content = "Save PDF…",
            Width = 100,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            IsEnabled = pdfFactory != null
        };
        saveButton.Click += (_, _) => SavePdf();

        // IsCancel lets Esc trigger this button.
        var closeButton = new Button
        {
            Content = "Close",
            Width = 90,
            Height = 30,
            IsCancel = true
        };
        closeButton.Click += (_, _) =>
        {
            PrintRequested = false;
            DialogResult = false;
        };

        toolbar.Children.Add(printButton);
        toolbar.Children.Add(saveButton);
        toolbar.Children.Add(closeButton);
        // The toolbar is docked and added before the viewer so LastChildFill gives the remaining
        // space to the viewer.
        DockPanel.SetDock(toolbar, Dock.Bottom);
        panel.Children.Add(toolbar);

        var viewer = new DocumentViewer
        {
            Document = _document,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        panel.Children.Add(viewer);

        Content = panel;
    }

    private void SavePdf()
    {
        if (_pdfFactory == null)
        {
            return;
        }

        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save PDF",
                Filter = "PDF files (*.pdf)|*.pdf",
                FileName = _defaultPdfName,
                AddExtension = true,
                DefaultExt = ".pdf"
            };

            if (dlg.ShowDialog(this) != true)
            {
                return;
            }

            // The factory runs only after a path is chosen, so cancelling the dialog never builds
            // the PDF.
            var pdfBytes = _pdfFactory();
            File.WriteAllBytes(dlg.FileName, pdfBytes);
            MessageBox.Show(
                this,
                $"PDF saved:\n{dlg.FileName}",
                "Save PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"Could not save PDF:\n{ex.Message}",
                "Save PDF",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static string SanitizeFileName(string value)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        // Invalid characters are replaced first and the result is then checked, so a title that is
        // empty or only whitespace yields "Document".
        return string.IsNullOrWhiteSpace(value) ? "Document" : value.Trim();
    }
}
