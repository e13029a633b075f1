/*
 * Builds printable report documents as WPF FlowDocuments. A caller creates a document with a title
 * and a gray VAT status line, builds a table from fixed column widths, adds a header row and then
 * data rows to the table's first row group, and may append totals before passing the document to
 * the export service for preview. The VAT text comes from shared company VAT state and the
 * configured standard rate. A header row must be added before any data row, since AddDataRow
 * relies on a row group already existing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RetailERP.Presentation.BackOffice.Views.Reporting;
using RetailERP.Presentation.BackOffice.Services;

namespace RetailERP.Presentation.BackOffice.Printing;

internal static class ReportPrintHelper
{
    public static FlowDocument CreateDocument(string title, string? subtitle = null)
    {
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10
        };

        doc.Blocks.Add(new Paragraph(new Run(title))
        {
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // VAT status label.
        var vatLabel = CompanyVatContext.Current.IsRegistered
            ? $"VAT registered — standard rate {GlAccountService.Current.StandardVatRate:0.##}%"
            : "Not VAT registered — amounts shown excluding VAT split";
        // The rate uses the 0.## format, so 20 prints as "20%" and 12.5 as "12.5%"; this line
        // always sits directly under the title.
        doc.Blocks.Add(new Paragraph(new Run(vatLabel))
        {
            FontSize = 9,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 2)
        });

        // A non-blank subtitle replaces the print timestamp, so exactly one gray line follows the
        // VAT label; null or whitespace-only input falls back to the local print time.
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            doc.Blocks.Add(new Paragraph(new Run(subtitle))
            {
                FontSize = 9,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }
        else
        {
            doc.Blocks.Add(new Paragraph(new Run($"Printed: {DateTime.Now:yyyy-MM-dd HH:mm}"))
            {
                FontSize = 9,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        return doc;
    }

    public static TableCell HeaderCell(string text)
    {
        return new TableCell(new Paragraph(new Run(text))
        {
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(4, 2, 4, 2)
        })
        {
            // Only the bottom border is drawn, giving a rule beneath the header text.
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Brushes.DarkGray
        };
    }

    public static TableCell DataCell(string text, TextAlignment align = TextAlignment.Left)
    {
        return new TableCell(new Paragraph(new Run(text))
        {
            Margin = new Thickness(4, 1, 4, 1),
            TextAlignment = align
        });
    }

    public static void ShowPreview(Window owner, string title, FlowDocument document)
    {
        ReportExportService.ShowPreview(owner, title, document);
    }

    /// <summary>
    /// Each width becomes an absolute GridLength in device-independent units, so the table has one
    /// column per value given; an empty list yields a table with no columns.
    /// </summary>
    public static Table CreateTable(params IReadOnlyList<double> columnWidths)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var w in columnWidths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w) });
        }
        return table;
    }

    public static void AddTableHeaderRow(Table table, params string[] headers)
    {
        // Reuses the first row group if one exists, otherwise creates and attaches one; calling
        // this twice puts a second header row in the same group.
        var group = table.RowGroups.Count == 0 ? new TableRowGroup() : table.RowGroups[0];
        if (table.RowGroups.Count == 0)
        {
            table.RowGroups.Add(group);
        }

        var row = new TableRow
        {
            Background = new SolidColorBrush(Color.FromRgb(232, 238, 247))
        };
        foreach (var header in headers)
        {
            row.Cells.Add(HeaderCell(header));
        }
        group.Rows.Add(row);
    }

    public static void AddDataRow(Table table, params string[] cells)
    {
        // Indexing an empty RowGroups collection throws, so AddTableHeaderRow must run first;
        // every cell here is left-aligned, and other alignments need DataCell directly.
        var group = table.RowGroups[0];
        var row = new TableRow();
        foreach (var cell in cells)
        {
            row.Cells.Add(DataCell(cell));
        }
        group.Rows.Add(row);
    }

    public static void AddTotalsParagraph(FlowDocument doc, string label, string value)
    {
        // Label and value are joined by one space, e.g. "Total:" and "1,250.00" become "Total:
        // 1,250.00".
        doc.Blocks.Add(new Paragraph(new Run(label + " " + value))
        {
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 0)
        });
    }

    /// <summary>
    /// Provides VAT status subtitle text for report headers.
    /// </summary>
    public static string VatStatusSubtitle
    {
        get
        {
            try
            {
                var isVat = CompanyVatContext.Current.IsRegistered;
                var glConfig = GlAccountService.Current;
                return isVat
                    ? $"VAT registered — standard rate {glConfig.StandardVatRate:0.##}%"
                    : "Not VAT registered — amounts shown excluding VAT split";
            }
            catch
            {
                // Any failure reading the VAT context or GL configuration yields an empty string
                // instead of an exception.
                return string.Empty;
            }
        }
    }
}
