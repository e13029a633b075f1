/*
 * Shows one journal entry read-only: the constructor copies a JournalEntryDetailsModel into named
 * controls, and the records below hold the entry and its lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class JournalEntryDetailsWindow : Window
{
    public JournalEntryDetailsWindow(JournalEntryDetailsModel model)
    {
        InitializeComponent();

        // The date uses invariant culture so it always reads yyyy-MM-dd. The totals below use the
        // current culture with two decimals, so 1234.5 shows as 1,234.50 in en-US.
        EntryDateTextBox.Text = model.EntryDateUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Null optional strings become empty text.
        JournalNumberTextBox.Text = model.JournalNumber ?? string.Empty;
        ReferenceTextBox.Text = model.Reference ?? string.Empty;
        DescriptionTextBox.Text = model.Memo ?? string.Empty;
        LinesGrid.ItemsSource = model.Lines;
        TotalDebitTextBlock.Text = model.TotalDebit.ToString("N2", CultureInfo.CurrentCulture);
        TotalCreditTextBlock.Text = model.TotalCredit.ToString("N2", CultureInfo.CurrentCulture);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

public sealed record JournalEntryDetailsModel(
    Guid Id,
    DateTime EntryDateUtc,
    string? JournalNumber,
    string? Reference,
    string? Memo,
    decimal TotalDebit,
    decimal TotalCredit,
    IReadOnlyList<JournalEntryLineDetailsModel> Lines);

public sealed record JournalEntryLineDetailsModel(
    string AccountDisplay,
    string? Memo,
    decimal Debit,
    decimal Credit);
