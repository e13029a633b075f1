/*
 * Lets the goods-received dialog collect extra cost lines alongside received stock, all held in
 * the shared _expenseLines list. The add handler reads ledger accounts through a short-lived
 * database context, passes two account lists to a line-entry dialog, and on acceptance appends the
 * entered line before refreshing the status text and footer totals. The amend loader fills the
 * same list from an earlier posted expense journal.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using RetailERP.Application.Dtos;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class ReceivePurchaseOrderDialog : Window
{
    // ------------------------------------------------------------------
    // Add Expense / Capital Asset button
    // ------------------------------------------------------------------

    private async void AddExpense_Click(object sender, RoutedEventArgs e)
    {
        // Any failure while loading accounts or showing the dialog lands in the catch below, so
        // the list is left unchanged.
        try
        {
            // Load expense + fixed-asset accounts from DB
            var connStr = ResolveConnectionString();
            
            var opts = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connStr).Options;
            // The context lives only for this handler and is disposed when it returns.
            await using var ctx = new RetailErpDbContext(opts);

            // ConfigureAwait(true) keeps the continuation on the UI thread, which the later
            // MessageBox, dialog and status calls need.
            var expenseAccounts = await ctx.Accounts
                .AsNoTracking()
                .Where(a => a.IsActive && (int)a.AccountType == 5) // Expenses
                .OrderBy(a => a.Code)
                .ThenBy(a => a.Name)
                .ToListAsync().ConfigureAwait(true);

            // The bounds compare codes as strings, so "1520" passes both, while "1600" fails the
            // upper bound.
            var fixedAssetAccounts = await ctx.Accounts
                .AsNoTracking()
                .Where(a => a.IsActive && a.AllowPosting
                         && a.Code.CompareTo("1510") >= 0
                         && a.Code.CompareTo("1589") <= 0) // 1510–1589 fixed asset sub-range
                .OrderBy(a => a.Code)
                .ToListAsync().ConfigureAwait(true);

            // Only when both lists are empty does the handler stop; if one is empty, the dialog
            // still opens with that list empty.
            if (expenseAccounts.Count == 0 && fixedAssetAccounts.Count == 0)
            {
                MessageBox.Show(this,
                    "No expense or fixed-asset accounts found.\n" +
                    "Please set up accounts under Accounting → Chart of Accounts first.",
                    "Add Line", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Null account codes or names become empty strings, so the dialog always receives
            // non-null text.
            var dlg = new GrvExpenseLineDialog(
                expenseAccounts.Select(a => new GrvExpenseLineDialog.AccountItem
                    { Id = a.Id, Code = a.Code ?? string.Empty, Name = a.Name ?? string.Empty }).ToList(),
                fixedAssetAccounts.Select(a => new GrvExpenseLineDialog.AccountItem
                    { Id = a.Id, Code = a.Code ?? string.Empty, Name = a.Name ?? string.Empty }).ToList())
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // ShowDialog returns a nullable bool, and only true adds a line; cancelling or closing
            // adds nothing.
            if (dlg.ShowDialog() == true)
            {
                // Category, useful life and residual value are kept only for capital assets and
                // are stored as null for plain expenses.
                _expenseLines.Add(new ExpenseLine
                {
                    IsCapitalAsset   = dlg.IsCapitalAsset,
                    Category         = dlg.IsCapitalAsset ? dlg.SelectedCategory : null,
                    UsefulLifeMonths = dlg.IsCapitalAsset ? dlg.UsefulLifeMonths : null,
                    ResidualValue    = dlg.IsCapitalAsset ? dlg.ResidualValue : null,
                    AccountId        = dlg.SelectedAccountId,
                    AccountDisplay   = dlg.SelectedAccountDisplay,
                    Description      = dlg.EnteredDescription,
                    AmountExVat      = dlg.EnteredAmountExVat,
                    VatAmount        = dlg.EnteredVatAmount
                });
                var lineType = dlg.IsCapitalAsset ? "Fixed asset" : "Expense";

                // The shown total is ex-VAT plus VAT, e.g. 100 and 15 display as "115.00".
                Status($"{lineType} line added: {dlg.SelectedAccountDisplay} — {dlg.EnteredDescription} ({dlg.EnteredAmountExVat + dlg.EnteredVatAmount:0.00})");
                RecalculateFooter();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.ToString(), "Add Expense", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Amend: the original GRV's expense lines (account, amount ex VAT, VAT), read back from its EXP journal less its
    // payables and VAT input lines, so that accepting the GRV unchanged posts them as they were.
    private async Task LoadAmendExpenseLinesAsync()
    {
        var opts = new DbContextOptionsBuilder<RetailErpDbContext>().UseBooks(ResolveConnectionString()).Options;
        await using var ctx = new RetailErpDbContext(opts);

        // With supplier code " S01 " and GRV "G7" this gives "EXP|SUP:S01|REF:G7"; only the
        // supplier code is trimmed.
        var expenseReference = $"EXP|SUP:{_amendSupplierCode.Trim()}|REF:{_amendingGrvNumber}";
        var vatInputCode = ResolveGlAccountCode(s => s.VatInput, "2210");
        // The Debit > 0 filter drops the credit lines, and the account check drops VAT input
        // lines. Each remaining debit becomes the ex-VAT amount and its TaxAmount the VAT.
        // Capital-asset fields and AccountDisplay are not set here. AddRange appends, so lines
        // already in the list stay.
        _expenseLines.AddRange(await ctx.JournalEntryLines
            .AsNoTracking()
            .Where(l => l.JournalEntry.Reference == expenseReference && l.Debit > 0m && l.Account.Code != vatInputCode)
            .Select(l => new ExpenseLine
            {
                AccountId   = l.AccountId,
                Description = l.Description ?? string.Empty,
                AmountExVat = l.Debit,
                VatAmount   = l.TaxAmount
            })
            .ToListAsync().ConfigureAwait(true));
    }
}
