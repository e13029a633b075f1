/*
 * Builds a monthly accounting pack window. The user picks a period with a month list or From/To
 * date pickers, opens individual report windows for that range, or produces one combined overview
 * that is shown as a print preview or sent as an email table. On load the window checks
 * permissions, builds the month list and the report cards, and then replaces the dates with the
 * current financial period when the repository has one. The print and email paths both ignore the
 * pickers and use ResolvePrintRangeAsync to get a range from year start to today. Both run the
 * same report use cases inside one DI scope and total customer and supplier aging by calling the
 * aging use case once per party code read straight from the database. Two fields hold shared
 * state: _isUpdatingMonth guards against re-entry while dates are set in code, and
 * _financialYearStartMonth decides which financial year the income statement and balance sheet
 * windows receive.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Presentation.BackOffice.Printing;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetailERP.Presentation.BackOffice.Views.Accounting;

public partial class MonthlyManagementPackWindow : Window
{
    /// <summary>
    /// Raised while this class writes the month combo or date pickers, so CmbMonth_SelectionChanged
    /// returns at once instead of acting on selection changes caused by that code.
    /// </summary>
    private bool _isUpdatingMonth;
    /// <summary>
    /// Keeps the calendar default unless PreferCurrentPeriodAsync reads a value from the
    /// repository. If that call throws, the default stays and OpenIncomeStatement and
    /// OpenBalanceSheet work out the financial year with it.
    /// </summary>
    private int _financialYearStartMonth = FinancialYearCalendar.DefaultStartMonth;

    public MonthlyManagementPackWindow()
    {
        InitializeComponent();
        // Setup waits for Loaded because the permission check shows a message box owned by this
        // window and may then close it, which needs a window that is already shown.
        Loaded += MonthlyManagementPackWindow_Loaded;
    }

    /// <summary>
    /// The order matters: the month list is built and its newest entry selected first, then the
    /// report cards are added, then the current financial period (if any) overwrites the dates, and
    /// only then is the status text built from whatever the pickers hold.
    /// </summary>
    private async void MonthlyManagementPackWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Closing here leaves the month list and report cards unbuilt. Any one of the reporting
        // permissions checked in EnsurePermission is enough to continue.
        if (!EnsurePermission())
        {
            Close();
            return;
        }

        BuildMonthChoices();
        BuildPackItems();
        await PreferCurrentPeriodAsync();
        UpdateStatus();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CmbMonth_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic writes in this class set the flag first, so their selection events are
        // dropped here rather than overwriting the dates being set.
        if (_isUpdatingMonth)
        {
            return;
        }

        // The selection is null when PreferCurrentPeriodAsync clears it with index -1. Returning
        // here keeps the period dates that method wrote.
        if (CmbMonth.SelectedItem is not MonthChoice choice)
        {
            return;
        }

        // The flag is raised around the picker writes and cleared in finally, so a setter that
        // throws cannot leave every later month selection ignored.
        _isUpdatingMonth = true;
        try
        {
            DpFrom.SelectedDate = choice.From;
            DpTo.SelectedDate = choice.To;
        }
        finally
        {
            _isUpdatingMonth = false;
        }

        // UpdateStatus reads the pickers again through TryGetRange rather than the chosen month,
        // so the text shows exactly what the report cards will use.
        UpdateStatus();
    }

    private async void BtnPrintOverview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both buttons are disabled so a second click cannot start a print or email run while
            // this one is still awaiting data. The finally block re-enables them on every path.
            BtnPrintOverview.IsEnabled = false;
            BtnEmailOverview.IsEnabled = false;
            TxtStatus.Text = "Building overview (year start to current)...";

            // One scope serves every use case in this run and is disposed when the method exits,
            // whether it succeeded or failed.
            using var scope = App.Services.CreateScope();
            var accounting = scope.ServiceProvider.GetRequiredService<RetailERP.Application.Abstractions.Persistence.IAccountingRepository>();
            // The overview range comes from the financial calendar, not from the pickers.
            // ConfigureAwait(true) resumes on the UI thread, which the status and button updates
            // after each await need.
            var (from, to, financialYear) = await ResolvePrintRangeAsync(accounting).ConfigureAwait(true);

            var cashBank = scope.ServiceProvider.GetRequiredService<GetCashBankBalances>();
            var trialBalance = scope.ServiceProvider.GetRequiredService<GetTrialBalance>();
            var incomeStatement = scope.ServiceProvider.GetRequiredService<GetIncomeStatement>();
            var balanceSheet = scope.ServiceProvider.GetRequiredService<GetBalanceSheet>();
            var customerAging = scope.ServiceProvider.GetRequiredService<GetCustomerAccountsReceivableAging>();
            var supplierAging = scope.ServiceProvider.GetRequiredService<GetSupplierAccountsPayableAging>();

            TxtStatus.Text = "Loading cash & bank...";
            var cashResult = await cashBank.ExecuteAsync(from, to).ConfigureAwait(true);
            TxtStatus.Text = "Loading trial balance...";
            // The trial balance takes UTC bounds. From is relabelled as UTC without converting its
            // value, and To is pushed to 23:59:59.999 on its own day, so postings on the last day
            // of the range are included.
            var tbResult = await trialBalance.ExecuteAsync(
                    DateTime.SpecifyKind(from, DateTimeKind.Utc),
                    new DateTime(to.Year, to.Month, to.Day, 23, 59, 59, 999, DateTimeKind.Utc))
                .ConfigureAwait(true);

            // Both start as null so that a failure leaves an "unavailable" note in the document.
            // If the income statement throws, the balance sheet is not attempted. If only the
            // balance sheet throws, the income statement result is kept.
            GetIncomeStatement.Result? isResult = null;
            GetBalanceSheet.Result? bsResult = null;
            try
            {
                TxtStatus.Text = "Loading income statement & balance sheet...";
                isResult = await incomeStatement.ExecuteAsync(financialYear).ConfigureAwait(true);
                bsResult = await balanceSheet.ExecuteAsync(financialYear).ConfigureAwait(true);
            }
            catch
            {
                // Optional sections — still print cash & bank.
            }

            // These are the ledger codes passed to the aging use cases. The literal is used only
            // when reading GlAccountService throws; see ResolveGlCode.
            var arCode = ResolveGlCode(s => s.AccountsReceivable, "1200");
            var apCode = ResolveGlCode(s => s.AccountsPayable, "2100");
            // The aging cut-off is the end of the To day in UTC, the same upper bound the trial
            // balance uses, so both sections describe the same moment.
            var asOfUtc = new DateTime(to.Year, to.Month, to.Day, 23, 59, 59, 999, DateTimeKind.Utc);

            TxtStatus.Text = "Loading customer aging summary...";
            // Parties are processed one at a time, one use-case call each, so this step grows with
            // the number of customers. A failure for one party is counted in the summary rather
            // than ending the run.
            var debtorSummary = await AggregateCustomerAgingAsync(customerAging, arCode, asOfUtc);
            TxtStatus.Text = "Loading supplier aging summary...";
            var creditorSummary = await AggregateSupplierAgingAsync(supplierAging, apCode, asOfUtc);

            GetVatSummary.Result? vatResult = null;
            // The VAT summary is only fetched for registered companies, and the same check decides
            // later whether section 7 is printed at all.
            if (CompanyVatContext.Current.IsRegistered)
            {
                try
                {
                    TxtStatus.Text = "Loading VAT summary...";
                    vatResult = await scope.ServiceProvider
                        .GetRequiredService<GetVatSummary>()
                        .ExecuteAsync(from, to)
                        .ConfigureAwait(true);
                }
                catch
                {
                    // VAT summary limited to current period — optional in monthly pack.
                }
            }

            // The print timestamp uses local time, while the report bounds above are built as UTC
            // day ends.
            var period = $"Financial year {financialYear}: {from:yyyy-MM-dd} to {to:yyyy-MM-dd} (current)  |  Printed {DateTime.Now:yyyy-MM-dd HH:mm}";
            var doc = ReportPrintHelper.CreateDocument("MONTHLY MANAGEMENT PACK", period);
            doc.Blocks.Add(new Paragraph(new Run("Each report prints on a separate page for the year period start through the current date. Open individual pack reports for drill-down. EMP201/payroll is outside Back Office."))
            {
                FontSize = 9,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Every page section sets BreakPageBefore, so each of the report sections, including
            // this first one, starts on a new page after the introduction.
            AddPageSection(doc, "1. Trial Balance");
            // Differences smaller than one cent count as balanced. For example, an imbalance of
            // 0.004 prints "In balance", while 0.01 prints the out-of-balance status with the
            // amount.
            var tbBalanced = Math.Abs(tbResult.Imbalance) < 0.01m ? "Status: In balance" : $"Status: OUT OF BALANCE ({N(tbResult.Imbalance)})";
            doc.Blocks.Add(new Paragraph(new Run($"Period: {from:yyyy-MM-dd} to {to:yyyy-MM-dd}    Accounts: {tbResult.Rows.Count}    " +
                                                  $"Total Debit: {N(tbResult.TotalDebit)}    Total Credit: {N(tbResult.TotalCredit)}    {tbBalanced}"))
            {
                Margin = new Thickness(0, 0, 0, 8)
            });

            // There are six widths here, matching the six header cells and the six cells in every
            // data row below.
            var tbTable = ReportPrintHelper.CreateTable(new[] { 70d, 220, 90, 90, 90, 90 });
            ReportPrintHelper.AddTableHeaderRow(tbTable, new[] { "Code", "Account", "Debit", "Credit", "Bal Dr", "Bal Cr" });
            foreach (var row in tbResult.Rows)
            {
                ReportPrintHelper.AddDataRow(tbTable, new[]
                {
                    row.AccountCode, row.AccountName, N(row.TotalDebit), N(row.TotalCredit), N(row.BalanceDebit), N(row.BalanceCredit)
                });
            }

            // The totals row leaves the balance columns blank, because only the debit and credit
            // totals are available from the result.
            ReportPrintHelper.AddDataRow(tbTable, new[] { "", "TOTAL", N(tbResult.TotalDebit), N(tbResult.TotalCredit), "", "" });
            doc.Blocks.Add(tbTable);

            AddPageSection(doc, $"2. Income Statement (FY {financialYear})");
            if (isResult is not null)
            {
                // A net result of exactly zero is labelled Profit. The amount is printed without
                // its sign, so the label carries the direction; for example, -1250 prints as "Net
                // Loss: 1,250.00".
                var profitLabel = isResult.NetProfitOrLoss >= 0 ? "Profit" : "Loss";
                doc.Blocks.Add(new Paragraph(new Run($"Revenue: {N(isResult.TotalRevenue)}    Expenses: {N(isResult.TotalExpenses)}    " +
                                                      $"Net {profitLabel}: {N(Math.Abs(isResult.NetProfitOrLoss))}"))
                {
                    Margin = new Thickness(0, 0, 0, 8)
                });
                doc.Blocks.Add(SubHeading("Revenue"));
                AddStatementRows(doc, isResult.RevenueRows);
                doc.Blocks.Add(SubHeading("Expenses"));
                AddStatementRows(doc, isResult.ExpenseRows);
            }
            else
            {
                doc.Blocks.Add(UnavailableParagraph("Income Statement unavailable for this financial year."));
            }

            AddPageSection(doc, $"3. Balance Sheet (FY {financialYear})");
            if (bsResult is not null)
            {
                // This uses the same one-cent tolerance as the trial balance. Unlike the trial
                // balance, a failing check prints the signed difference.
                var bsCheck = Math.Abs(bsResult.BalanceCheck) < 0.01m ? "Status: In balance" : $"Status: Difference {N(bsResult.BalanceCheck)}";
                doc.Blocks.Add(new Paragraph(new Run($"Assets: {N(bsResult.TotalAssets)}    Liabilities: {N(bsResult.TotalLiabilities)}    " +
                                                      $"Equity: {N(bsResult.TotalEquity)}    {bsCheck}"))
                {
                    Margin = new Thickness(0, 0, 0, 8)
                });
                doc.Blocks.Add(SubHeading("Assets"));
                AddStatementRows(doc, bsResult.AssetRows);
                doc.Blocks.Add(SubHeading("Liabilities"));
                AddStatementRows(doc, bsResult.LiabilityRows);
                doc.Blocks.Add(SubHeading("Equity"));
                AddStatementRows(doc, bsResult.EquityRows);
            }
            else
            {
                doc.Blocks.Add(UnavailableParagraph("Balance Sheet unavailable for this financial year."));
            }

            // The account codes in the title are fixed text. The rows themselves come from
            // whatever accounts cashResult returns.
            AddPageSection(doc, "4. Cash & Bank Balances (1100 / 1110)");
            doc.Blocks.Add(new Paragraph(new Run($"Period: {from:yyyy-MM-dd} to {to:yyyy-MM-dd}"))
            {
                Margin = new Thickness(0, 0, 0, 8)
            });
            var cashTable = ReportPrintHelper.CreateTable(new[] { 70d, 180, 90, 90, 90, 90, 80 });
            ReportPrintHelper.AddTableHeaderRow(cashTable, new[] { "Account", "Name", "Opening", "Money In", "Money Out", "Closing", "Sign" });
            foreach (var row in cashResult.Rows)
            {
                ReportPrintHelper.AddDataRow(cashTable, new[]
                {
                    row.AccountCode, row.AccountName, N(row.OpeningBalance), N(row.MoneyIn), N(row.MoneyOut), N(row.ClosingBalance), row.SignLabel
                });
            }

            // The totals row reuses SignLabel on the total closing balance to fill the Sign column
            // that each account row takes from its own SignLabel.
            ReportPrintHelper.AddDataRow(cashTable, new[]
            {
                "", "TOTAL", N(cashResult.TotalOpening), N(cashResult.TotalMoneyIn), N(cashResult.TotalMoneyOut), N(cashResult.TotalClosing), SignLabel(cashResult.TotalClosing)
            });
            doc.Blocks.Add(cashTable);

            AddPageSection(doc, "5. Customer Aging Summary (Debtors)");
            // The To date is printed as the as-at date, and it matches the day used to build
            // asOfUtc for the aggregation.
            AddAgingSummaryBlocks(doc, debtorSummary, to, "Customers with outstanding balances", "customer");

            AddPageSection(doc, "6. Supplier Aging Summary (Creditors)");
            AddAgingSummaryBlocks(doc, creditorSummary, to, "Suppliers with outstanding balances", "supplier");

            // When the company is registered, section 7 is always added. Either the figures or a
            // fallback note appears, depending on whether the earlier fetch succeeded.
            if (CompanyVatContext.Current.IsRegistered)
            {
                AddPageSection(doc, "7. VAT Summary");
                if (vatResult is not null)
                {
                    doc.Blocks.Add(new Paragraph(new Run($"Period: {vatResult.FromDate:yyyy-MM-dd} to {vatResult.ToDate:yyyy-MM-dd}"))
                    {
                        Margin = new Thickness(0, 0, 0, 8)
                    });
                    var vatTable = ReportPrintHelper.CreateTable(new[] { 280d, 120 });
                    ReportPrintHelper.AddTableHeaderRow(vatTable, new[] { "Item", "Amount" });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "Standard-rated sales (incl.)", N(vatResult.StandardRatedSalesIncl) });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "Output tax (standard)", N(vatResult.OutputTaxStandard) });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "Zero-rated sales", N(vatResult.ZeroRatedSales) });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "Exempt sales", N(vatResult.ExemptSales) });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "Total output tax", N(vatResult.TotalOutputTax) });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "Input tax creditable", N(vatResult.InputTaxCreditable) });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "Total input tax", N(vatResult.TotalInputTax) });
                    ReportPrintHelper.AddDataRow(vatTable, new[] { "VAT net payable / (refund)", N(vatResult.VatNetPayable) });
                    doc.Blocks.Add(vatTable);
                    // The net line is labelled from the sign of VatNetPayable alone: above zero
                    // prints Positive, below zero Negative, and exactly zero In balance.
                    doc.Blocks.Add(new Paragraph(new Run("Net VAT position: " + SignLabel(vatResult.VatNetPayable)))
                    {
                        FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(0, 8, 0, 0)
                    });
                }
                else
                {
                    doc.Blocks.Add(UnavailableParagraph("VAT Summary could not be generated for this range (often limited to the current financial period). Open VAT Summary from the pack."));
                }
            }

            // The status changes to "ready" only after ShowPreview returns without throwing.
            ReportPrintHelper.ShowPreview(this, "Monthly Management Pack Overview", doc);
            TxtStatus.Text = $"Overview ready ({from:yyyy-MM-dd} to {to:yyyy-MM-dd}).";
        }
        catch (Exception ex)
        {
            // This catch covers every failure not wrapped above: the range lookup, cash and trial
            // balance loads, reading party codes, and document building. The user gets a warning
            // instead of an unhandled async void exception.
            MessageBox.Show(this, ex.Message, "Monthly Management Pack", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtStatus.Text = "Overview failed.";
        }
        finally
        {
            BtnPrintOverview.IsEnabled = true;
            BtnEmailOverview.IsEnabled = true;
        }
    }

    /// <summary>
    /// Gathers the same data as the print path, without progress messages, and flattens it into
    /// six-cell string rows. The cash section drops the Sign column, the VAT section lists only
    /// four lines, and a failed income statement or balance sheet becomes a single "Unavailable"
    /// row.
    /// </summary>
    private async void BtnEmailOverview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnPrintOverview.IsEnabled = false;
            BtnEmailOverview.IsEnabled = false;
            TxtStatus.Text = "Building overview for email...";

            using var scope = App.Services.CreateScope();
            var accounting = scope.ServiceProvider.GetRequiredService<RetailERP.Application.Abstractions.Persistence.IAccountingRepository>();
            var (from, to, financialYear) = await ResolvePrintRangeAsync(accounting).ConfigureAwait(true);

            var cashResult = await scope.ServiceProvider.GetRequiredService<GetCashBankBalances>()
                .ExecuteAsync(from, to).ConfigureAwait(true);
            var tbResult = await scope.ServiceProvider.GetRequiredService<GetTrialBalance>().ExecuteAsync(
                    DateTime.SpecifyKind(from, DateTimeKind.Utc),
                    new DateTime(to.Year, to.Month, to.Day, 23, 59, 59, 999, DateTimeKind.Utc))
                .ConfigureAwait(true);

            GetIncomeStatement.Result? isResult = null;
            GetBalanceSheet.Result? bsResult = null;
            try
            {
                isResult = await scope.ServiceProvider.GetRequiredService<GetIncomeStatement>().ExecuteAsync(financialYear).ConfigureAwait(true);
                // As in the print path, a failure here leaves the affected result null and shows
                // no message; the section turns into an "Unavailable" row below.
                bsResult = await scope.ServiceProvider.GetRequiredService<GetBalanceSheet>().ExecuteAsync(financialYear).ConfigureAwait(true);
            }
            catch
            {
            }

            var arCode = ResolveGlCode(s => s.AccountsReceivable, "1200");
            var apCode = ResolveGlCode(s => s.AccountsPayable, "2100");
            var asOfUtc = new DateTime(to.Year, to.Month, to.Day, 23, 59, 59, 999, DateTimeKind.Utc);
            var debtorSummary = await AggregateCustomerAgingAsync(
                scope.ServiceProvider.GetRequiredService<GetCustomerAccountsReceivableAging>(), arCode, asOfUtc).ConfigureAwait(true);
            var creditorSummary = await AggregateSupplierAgingAsync(
                scope.ServiceProvider.GetRequiredService<GetSupplierAccountsPayableAging>(), apCode, asOfUtc).ConfigureAwait(true);

            GetVatSummary.Result? vatResult = null;
            if (CompanyVatContext.Current.IsRegistered)
            {
                try
                {
                    vatResult = await scope.ServiceProvider.GetRequiredService<GetVatSummary>()
                        .ExecuteAsync(from, to).ConfigureAwait(true);
                }
                catch
                {
                }
            }

            // Unlike the print header, this period text carries no print timestamp.
            var period = $"Financial year {financialYear}: {from:yyyy-MM-dd} to {to:yyyy-MM-dd} (current)";
            // The headers are generic because each section reuses the same six columns for
            // different meanings and adds its own label row stating what the columns hold.
            var headers = new[] { "Section", "Detail", "Amount 1", "Amount 2", "Amount 3", "Amount 4" };
            // Every row must have exactly six cells to line up with the headers, so sections with
            // fewer values pad with empty strings.
            var rows = new List<string[]>
            {
                new[] { "1. TRIAL BALANCE", $"{from:yyyy-MM-dd} to {to:yyyy-MM-dd}", "", "", "", "" },
                new[] { "Code", "Account", "Debit", "Credit", "Bal Dr", "Bal Cr" }
            };
            foreach (var row in tbResult.Rows)
            {
                rows.Add(new[]
                {
                    row.AccountCode, row.AccountName, N(row.TotalDebit), N(row.TotalCredit), N(row.BalanceDebit), N(row.BalanceCredit)
                });
            }

            rows.Add(new[] { "", "TOTAL", N(tbResult.TotalDebit), N(tbResult.TotalCredit), "", "" });

            if (isResult is not null)
            {
                rows.Add(new[] { "2. INCOME STATEMENT", $"FY {financialYear}", "", "", "", "" });
                rows.Add(new[] { "REVENUE", "", "", "", "", "" });
                foreach (var row in isResult.RevenueRows)
                {
                    // Statement rows put the net amount in the first amount column and leave the
                    // other three empty.
                    rows.Add(new[] { row.AccountCode, row.AccountName, N(row.NetAmount), "", "", "" });
                }

                rows.Add(new[] { "", "Total Revenue", N(isResult.TotalRevenue), "", "", "" });
                rows.Add(new[] { "EXPENSES", "", "", "", "", "" });
                foreach (var row in isResult.ExpenseRows)
                {
                    rows.Add(new[] { row.AccountCode, row.AccountName, N(row.NetAmount), "", "", "" });
                }

                rows.Add(new[] { "", "Total Expenses", N(isResult.TotalExpenses), "", "", "" });
                var profitLabel = isResult.NetProfitOrLoss >= 0 ? "Net Profit" : "Net Loss";
                // As in print, the amount is absolute and the label says whether it is a profit or
                // a loss; zero reads as Net Profit.
                rows.Add(new[] { "", profitLabel, N(Math.Abs(isResult.NetProfitOrLoss)), "", "", "" });
            }
            else
            {
                rows.Add(new[] { "2. INCOME STATEMENT", "Unavailable", "", "", "", "" });
            }

            if (bsResult is not null)
            {
                rows.Add(new[] { "3. BALANCE SHEET", $"FY {financialYear}", "", "", "", "" });
                rows.Add(new[] { "ASSETS", "", "", "", "", "" });
                foreach (var row in bsResult.AssetRows)
                {
                    rows.Add(new[] { row.AccountCode, row.AccountName, N(row.NetAmount), "", "", "" });
                }

                rows.Add(new[] { "", "Total Assets", N(bsResult.TotalAssets), "", "", "" });
                rows.Add(new[] { "LIABILITIES", "", "", "", "", "" });
                foreach (var row in bsResult.LiabilityRows)
                {
                    rows.Add(new[] { row.AccountCode, row.AccountName, N(row.NetAmount), "", "", "" });
                }

                rows.Add(new[] { "", "Total Liabilities", N(bsResult.TotalLiabilities), "", "", "" });
                rows.Add(new[] { "EQUITY", "", "", "", "", "" });
                foreach (var row in bsResult.EquityRows)
                {
                    rows.Add(new[] { row.AccountCode, row.AccountName, N(row.NetAmount), "", "", "" });
                }

                rows.Add(new[] { "", "Total Equity", N(bsResult.TotalEquity), "", "", "" });
            }
            else
            {
                rows.Add(new[] { "3. BALANCE SHEET", "Unavailable", "", "", "", "" });
            }

            rows.Add(new[] { "4. CASH & BANK", $"{from:yyyy-MM-dd} to {to:yyyy-MM-dd}", "", "", "", "" });
            rows.Add(new[] { "Account", "Name", "Opening", "Money In", "Money Out", "Closing" });
            foreach (var row in cashResult.Rows)
            {
                rows.Add(new[]
                {
                    row.AccountCode, row.AccountName, N(row.OpeningBalance), N(row.MoneyIn), N(row.MoneyOut), N(row.ClosingBalance)
                });
            }

            rows.Add(new[] { "", "TOTAL", N(cashResult.TotalOpening), N(cashResult.TotalMoneyIn), N(cashResult.TotalMoneyOut), N(cashResult.TotalClosing) });
            // Aging rows put the bucket label in the Section column and the amount in the Detail
            // column, not under the amount headers.
            rows.Add(new[] { "5. CUSTOMER AGING", $"As at {to:yyyy-MM-dd}", "", "", "", "" });
            rows.Add(new[] { "0–30 days", N(debtorSummary.Bucket0To30), "", "", "", "" });
            rows.Add(new[] { "31–60 days", N(debtorSummary.Bucket31To60), "", "", "", "" });
            rows.Add(new[] { "61–90 days", N(debtorSummary.Bucket61To90), "", "", "", "" });
            rows.Add(new[] { "91–120 days", N(debtorSummary.Bucket91To120), "", "", "", "" });
            rows.Add(new[] { "Over 120 days", N(debtorSummary.BucketOver120), "", "", "", "" });
            // The owed-to-customer row appears only when that amount is positive. The supplier
            // block below has no such row at all.
            if (debtorSummary.OwedToCustomer > 0m)
            {
                rows.Add(new[] { "Owed to customer", N(debtorSummary.OwedToCustomer), "", "", "", "" });
            }

            rows.Add(new[] { "TOTAL", N(debtorSummary.Total), "", "", "", "" });
            rows.Add(new[] { "6. SUPPLIER AGING", $"As at {to:yyyy-MM-dd}", "", "", "", "" });
            rows.Add(new[] { "0–30 days", N(creditorSummary.Bucket0To30), "", "", "", "" });
            rows.Add(new[] { "31–60 days", N(creditorSummary.Bucket31To60), "", "", "", "" });
            rows.Add(new[] { "61–90 days", N(creditorSummary.Bucket61To90), "", "", "", "" });
            rows.Add(new[] { "91–120 days", N(creditorSummary.Bucket91To120), "", "", "", "" });
            rows.Add(new[] { "Over 120 days", N(creditorSummary.BucketOver120), "", "", "", "" });
            rows.Add(new[] { "TOTAL", N(creditorSummary.Total), "", "", "", "" });

            if (CompanyVatContext.Current.IsRegistered)
            {
                // The range printed comes from the VAT result's own FromDate and ToDate, not from
                // the range that was requested.
                rows.Add(new[] { "7. VAT SUMMARY", vatResult is null ? "Unavailable" : $"{vatResult.FromDate:yyyy-MM-dd} to {vatResult.ToDate:yyyy-MM-dd}", "", "", "", "" });
                if (vatResult is not null)
                {
                    rows.Add(new[] { "Standard-rated sales (incl.)", N(vatResult.StandardRatedSalesIncl), "", "", "", "" });
                    rows.Add(new[] { "Output tax (standard)", N(vatResult.OutputTaxStandard), "", "", "", "" });
                    rows.Add(new[] { "Input tax creditable", N(vatResult.InputTaxCreditable), "", "", "", "" });
                    rows.Add(new[] { "VAT net payable / (refund)", N(vatResult.VatNetPayable), "", "", "", "" });
                }
            }

            // The title, the identifier, the period text, the headers and the rows are all passed
            // as built above. The status is only updated if this call returns without throwing.
            await AccountingReportEmailHelper.SendAsync(
                this,
                "Monthly Management Pack Overview",
                "MonthlyManagementPackOverview",
                period,
                headers,
                rows).ConfigureAwait(true);
            TxtStatus.Text = $"Overview emailed ({from:yyyy-MM-dd} to {to:yyyy-MM-dd}).";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Monthly Management Pack", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtStatus.Text = "Email overview failed.";
        }
        finally
        {
            BtnPrintOverview.IsEnabled = true;
            BtnEmailOverview.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns the range used by both overview paths. It runs from the start of period 1 of the
    /// current financial year (or the current period's own start if period 1 is missing) to today,
    /// capped at the current period's end. With no current period it falls back to the calendar
    /// year, from the first of January to today, with that calendar year as the financial year.
    /// </summary>
    private static async Task<(DateTime From, DateTime To, int FinancialYear)> ResolvePrintRangeAsync(
        RetailERP.Application.Abstractions.Persistence.IAccountingRepository accounting)
    {
        var today = DateTime.Today;
        var current = await accounting.GetCurrentFinancialPeriodAsync().ConfigureAwait(true);
        if (current is not null)
        {
            var yearStart = current.StartDate.Date;
            var period1 = await accounting.GetFinancialPeriodAsync(current.FinancialYear, 1).ConfigureAwait(true);
            if (period1 is not null)
            {
                yearStart = period1.StartDate.Date;
            }

            // Today is capped at the current period's end. For example, if that period ended last
            // week, To is that end date rather than today.
            var to = today <= current.EndDate.Date ? today : current.EndDate.Date;
            // This stops the range ending before it starts, for example when the clock is earlier
            // than the period's start date.
            if (to < yearStart)
            {
                to = yearStart;
            }

            return (yearStart, to, current.FinancialYear);
        }

        var year = today.Year;
        return (new DateTime(year, 1, 1), today, year);
    }

    /// <summary>
    /// Every heading added through here forces a page break, which is what places each report on
    /// its own printed page.
    /// </summary>
    private static void AddPageSection(FlowDocument doc, string title)
    {
        var paragraph = SectionHeading(title);
        paragraph.BreakPageBefore = true;
        doc.Blocks.Add(paragraph);
    }

    private static Paragraph SubHeading(string text) => new(new Bold(new Run(text)))
    {
        FontSize = 11,
        Margin = new Thickness(0, 8, 0, 4)
    };

    private static Paragraph UnavailableParagraph(string text) => new(new Run(text))
    {
        FontStyle = FontStyles.Italic,
        Margin = new Thickness(0, 0, 0, 8)
    };

    /// <summary>
    /// Both overloads do the same thing and differ only in row type, producing a three-column code,
    /// name and net amount table.
    /// </summary>
    private static void AddStatementRows(FlowDocument doc, IReadOnlyList<GetIncomeStatement.Row> rows)
    {
        var table = ReportPrintHelper.CreateTable(new[] { 70d, 260, 100 });
        ReportPrintHelper.AddTableHeaderRow(table, new[] { "Code", "Account", "Amount" });
        foreach (var row in rows)
        {
            ReportPrintHelper.AddDataRow(table, new[] { row.AccountCode, row.AccountName, N(row.NetAmount) });
        }

        doc.Blocks.Add(table);
    }

    private static void AddStatementRows(FlowDocument doc, IReadOnlyList<GetBalanceSheet.Row> rows)
    {
        var table = ReportPrintHelper.CreateTable(new[] { 70d, 260, 100 });
        ReportPrintHelper.AddTableHeaderRow(table, new[] { "Code", "Account", "Amount" });
        foreach (var row in rows)
        {
            ReportPrintHelper.AddDataRow(table, new[] { row.AccountCode, row.AccountName, N(row.NetAmount) });
        }

        doc.Blocks.Add(table);
    }

    /// <summary>
    /// Writes one aging section: the as-at date, a position line from the sign of the total, the
    /// bucket table, and a footer with counts. The "no outstanding" sentence appears only when the
    /// rounded total is exactly zero. The owed row only appears when OwedToCustomer is positive,
    /// which never happens for suppliers because their summary leaves it at zero.
    /// </summary>
    private static void AddAgingSummaryBlocks(
        FlowDocument doc,
        AgingSummary summary,
        DateTime asOf,
        string partiesLabel,
        string partyKind)
    {
        doc.Blocks.Add(new Paragraph(new Run($"As at: {asOf:yyyy-MM-dd}"))
        {
            Margin = new Thickness(0, 0, 0, 8)
        });

        var position = SignLabel(summary.Total);
        doc.Blocks.Add(new Paragraph(new Run("Aging position: " + position))
        {
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // This compares against SignLabel's zero text, so changing that wording in SignLabel would
        // silently stop this note from appearing.
        if (position == "In balance")
        {
            doc.Blocks.Add(new Paragraph(new Run("There is no outstanding " + partyKind + " aging — balances are in balance for this cut-off."))
            {
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        var table = ReportPrintHelper.CreateTable(new[] { 160d, 100 });
        ReportPrintHelper.AddTableHeaderRow(table, new[] { "Bucket", "Amount" });
        ReportPrintHelper.AddDataRow(table, new[] { "0–30 days", N(summary.Bucket0To30) });
        ReportPrintHelper.AddDataRow(table, new[] { "31–60 days", N(summary.Bucket31To60) });
        ReportPrintHelper.AddDataRow(table, new[] { "61–90 days", N(summary.Bucket61To90) });
        ReportPrintHelper.AddDataRow(table, new[] { "91–120 days", N(summary.Bucket91To120) });
        ReportPrintHelper.AddDataRow(table, new[] { "Over 120 days", N(summary.BucketOver120) });
        if (summary.OwedToCustomer > 0m)
        {
            ReportPrintHelper.AddDataRow(table, new[] { "Owed to customer", N(summary.OwedToCustomer) });
        }

        ReportPrintHelper.AddDataRow(table, new[] { "TOTAL", N(summary.Total) });
        doc.Blocks.Add(table);
        // The parties count includes only parties whose total was not zero. The skipped note is
        // added only when at least one per-party call threw.
        doc.Blocks.Add(new Paragraph(new Run($"{partiesLabel}: {summary.PartiesWithBalance}" +
                                             (summary.Errored > 0 ? $"    ({summary.Errored} skipped due to errors)" : string.Empty)))
        {
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = Brushes.DimGray,
            FontSize = 9
        });
    }

    /// <summary>
    /// Runs the customer aging use case once for each customer code and adds up the buckets, the
    /// total and the amount owed to customers. Sums are built with full precision and rounded only
    /// once at the end, in RoundAging. Parties whose call throws are counted as errored and do not
    /// stop the loop.
    /// </summary>
    private static async Task<AgingSummary> AggregateCustomerAgingAsync(
        GetCustomerAccountsReceivableAging aging,
        string arCode,
        DateTime asOfUtc)
    {
        var codes = await LoadCustomerCodesAsync().ConfigureAwait(true);
        decimal b0 = 0, b1 = 0, b2 = 0, b3 = 0, b4 = 0, total = 0, owed = 0;
        var withBalance = 0;
        var errored = 0;

        foreach (var code in codes)
        {
            try
            {
                var result = await aging.ExecuteAsync(code, arCode, asOfUtc).ConfigureAwait(true);
                // A party whose total is exactly zero is skipped and not counted, even if its
                // buckets cancel each other out. For example, +100 in 0–30 days and -100 over 120
                // days adds nothing to any bucket.
                if (result.Total == 0m)
                {
                    continue;
                }

                withBalance++;
                b0 += result.Bucket0To30;
                b1 += result.Bucket31To60;
                b2 += result.Bucket61To90;
                b3 += result.Bucket91To120;
                b4 += result.BucketOver120;
                total += result.Total;
                owed += result.OwedToCustomer;
            }
            catch
            {
                // The exception is swallowed and only counted, so the summary reports how many
                // parties are missing without saying why.
                errored++;
            }
        }

        return RoundAging(b0, b1, b2, b3, b4, total, withBalance, errored, owed);
    }

    /// <summary>
    /// Mirrors the customer version for supplier codes, with the same zero-total skip and error
    /// counting. It does not collect an owed amount, so the summary's OwedToCustomer stays at its
    /// default of zero.
    /// </summary>
    private static async Task<AgingSummary> AggregateSupplierAgingAsync(
        GetSupplierAccountsPayableAging aging,
        string apCode,
        DateTime asOfUtc)
    {
        var codes = await LoadSupplierCodesAsync().ConfigureAwait(true);
        decimal b0 = 0, b1 = 0, b2 = 0, b3 = 0, b4 = 0, total = 0;
        var withBalance = 0;
        var errored = 0;

        foreach (var code in codes)
        {
            try
            {
                var result = await aging.ExecuteAsync(code, apCode, asOfUtc).ConfigureAwait(true);
                if (result.Total == 0m)
                {
                    continue;
                }

                withBalance++;
                b0 += result.Bucket0To30;
                b1 += result.Bucket31To60;
                b2 += result.Bucket61To90;
                b3 += result.Bucket91To120;
                b4 += result.BucketOver120;
                total += result.Total;
            }
            catch
            {
                errored++;
            }
        }

        return RoundAging(b0, b1, b2, b3, b4, total, withBalance, errored);
    }

    /// <summary>
    /// Rounds each figure to two decimals with midpoint away from zero, so 10.005 becomes 10.01 and
    /// -10.005 becomes -10.01. The total is rounded on its own, so the rounded buckets can differ
    /// from the rounded total by a cent.
    /// </summary>
    private static AgingSummary RoundAging(
        decimal b0,
        decimal b1,
        decimal b2,
        decimal b3,
        decimal b4,
        decimal total,
        int withBalance,
        int errored,
        decimal owedToCustomer = 0m) =>
        new(
            Math.Round(b0, 2, MidpointRounding.AwayFromZero),
            Math.Round(b1, 2, MidpointRounding.AwayFromZero),
            Math.Round(b2, 2, MidpointRounding.AwayFromZero),
            Math.Round(b3, 2, MidpointRounding.AwayFromZero),
            Math.Round(b4, 2, MidpointRounding.AwayFromZero),
            Math.Round(total, 2, MidpointRounding.AwayFromZero),
            withBalance,
            errored,
            Math.Round(owedToCustomer, 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Builds a short-lived DbContext outside the DI scope, using the resolved connection string
    /// and the UseBooks options extension, and disposes it when the query finishes. Null codes are
    /// filtered out and the rest sorted, so the aging loop visits customers in code order.
    /// </summary>
    private static async Task<List<string>> LoadCustomerCodesAsync()
    {
        var connectionString = RetailErpConnectionString();
        var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailERP.Infrastructure.Persistence.RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;
        await using var db = new RetailERP.Infrastructure.Persistence.RetailErpDbContext(options);
        return await db.Customers
            .AsNoTracking()
            .Where(c => c.CustomerCode != null)
            .OrderBy(c => c.CustomerCode)
            .Select(c => c.CustomerCode)
            .ToListAsync()
            .ConfigureAwait(true);
    }

    /// <summary>
    /// Same approach as the customer lookup, applied to supplier codes.
    /// </summary>
    private static async Task<List<string>> LoadSupplierCodesAsync()
    {
        var connectionString = RetailErpConnectionString();
        var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<RetailERP.Infrastructure.Persistence.RetailErpDbContext>()
            .UseBooks(connectionString)
            .Options;
        await using var db = new RetailERP.Infrastructure.Persistence.RetailErpDbContext(options);
        return await db.Suppliers
            .AsNoTracking()
            .Where(s => s.SupplierCode != null)
            .OrderBy(s => s.SupplierCode)
            .Select(s => s.SupplierCode)
            .ToListAsync()
            .ConfigureAwait(true);
    }

    private static string RetailErpConnectionString()
    {
        // Called with null as the first argument and the application base directory as the second;
        // the returned string is used as given.
        return RetailERP.Infrastructure.Configuration.RetailErpConnectionStringResolver.Resolve(
            null,
            AppContext.BaseDirectory);
    }

    /// <summary>
    /// Any exception, whether from GlAccountService.Current or from the selector, returns the
    /// fallback code. A null returned by the selector without an exception is passed through
    /// unchanged.
    /// </summary>
    private static string ResolveGlCode(Func<GlAccountService, string> selector, string fallback)
    {
        try
        {
            return selector(GlAccountService.Current);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// This uses exact comparisons with zero, so even 0.001 counts as Positive. Callers pass
    /// already-rounded aging totals, the cash total closing and the VAT net payable.
    /// </summary>
    private static string SignLabel(decimal value)
    {
        if (value > 0)
        {
            return "Positive";
        }

        if (value < 0)
        {
            return "Negative";
        }

        return "In balance";
    }

    /// <summary>
    /// Adds twelve entries, newest first: the current month, then each of the eleven months before
    /// it. Each To is the day before the next month's first day, so for example February ends on
    /// the 28th or the 29th depending on the year.
    /// </summary>
    private void BuildMonthChoices()
    {
        CmbMonth.Items.Clear();
        var today = DateTime.Today;
        for (var i = 0; i < 12; i++)
        {
            var month = new DateTime(today.Year, today.Month, 1).AddMonths(-i);
            var from = month;
            var to = month.AddMonths(1).AddDays(-1);
            CmbMonth.Items.Add(new MonthChoice(month.ToString("MMMM yyyy", CultureInfo.CurrentCulture), from, to));
        }

        // Display binding looks up the record property named Label by string, so renaming that
        // property would show blank items without a compile error.
        CmbMonth.DisplayMemberPath = "Label";
        // Selecting the newest month gives the pickers a default range until
        // PreferCurrentPeriodAsync replaces it.
        CmbMonth.SelectedIndex = 0;
    }

    /// <summary>
    /// The financial year start month is read before the current period, so it is stored even when
    /// no period exists. When a period exists, the pickers are set to its start through today,
    /// capped at its end. Every exception is swallowed, leaving the month-based dates in place.
    /// </summary>
    private async Task PreferCurrentPeriodAsync()
    {
        try
        {
            using var scope = App.Services.CreateScope();
            var accounting = scope.ServiceProvider.GetRequiredService<RetailERP.Application.Abstractions.Persistence.IAccountingRepository>();
            _financialYearStartMonth = await accounting.GetFinancialYearStartMonthAsync().ConfigureAwait(true);
            var current = await accounting.GetCurrentFinancialPeriodAsync().ConfigureAwait(true);
            if (current is null)
            {
                return;
            }

            var from = current.StartDate.Date;
            var today = DateTime.Today;
            var to = today <= current.EndDate.Date ? today : current.EndDate.Date;

            // The flag makes the clearing of the selection below a no-op in
            // CmbMonth_SelectionChanged. The combo is cleared so it does not show a month that no
            // longer matches the dates.
            _isUpdatingMonth = true;
            try
            {
                CmbMonth.SelectedIndex = -1;
                DpFrom.SelectedDate = from;
                DpTo.SelectedDate = to;
            }
            finally
            {
                _isUpdatingMonth = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The VAT card is always the seventh entry. For unregistered companies it has no action and is
    /// disabled, so the numbering of the list stays the same.
    /// </summary>
    private void BuildPackItems()
    {
        PackItemsPanel.Children.Clear();
        AddPackItem(
            "1. Trial Balance",
            "Control report — debits equal credits for the period.",
            OpenTrialBalance);
        AddPackItem(
            "2. Income Statement",
            "Profit and loss for the financial year of the selected period.",
            OpenIncomeStatement);
        AddPackItem(
            "3. Balance Sheet",
            "Assets, liabilities, and equity for the financial year.",
            OpenBalanceSheet);
        AddPackItem(
            "4. Cash & Bank Balances",
            "1100 / 1110 opening, money in, money out, closing.",
            OpenCashBank);
        AddPackItem(
            "5. Customer Aging",
            "Outstanding debtors as at period end.",
            OpenDebtorAging);
        AddPackItem(
            "6. Supplier Aging",
            "Outstanding creditors as at period end.",
            OpenSupplierAging);
        if (CompanyVatContext.Current.IsRegistered)
        {
            AddPackItem(
                "7. VAT Summary",
                "SARS VAT201 workings for the selected dates.",
                OpenVatSummary);
        }
        else
        {
            AddPackItem(
                "7. VAT Summary",
                "Not shown — company is not VAT registered.",
                null,
                false);
        }
    }

    /// <summary>
    /// Each card is a bordered two-column grid: the text fills the first column and the button
    /// sizes to fit in the second. With a null action the button reads "N/A", stays disabled
    /// whatever the enabled flag says, and gets no Click handler.
    /// </summary>
    private void AddPackItem(string title, string description, Action? openAction, bool enabled = true)
    {
        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Background = Brushes.White
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var textStack = new StackPanel();
        textStack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(11, 35, 64))
        });
        textStack.Children.Add(new TextBlock
        {
            Text = description,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(95, 111, 130)),
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(textStack, 0);
        grid.Children.Add(textStack);

        var button = new Button
        {
            Content = openAction is null ? "N/A" : "Open",
            Width = 90,
            Height = 30,
            IsEnabled = enabled && openAction is not null,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        if (openAction is not null)
        {
            button.Click += (_, _) => openAction();
        }

        Grid.SetColumn(button, 1);
        grid.Children.Add(button);

        border.Child = grid;
        PackItemsPanel.Children.Add(border);
    }

    /// <summary>
    /// Each report handler reads the pickers through TryGetRange and does nothing when the range is
    /// incomplete.
    /// </summary>
    private void OpenTrialBalance()
    {
        if (!TryGetRange(out var from, out var to))
        {
            return;
        }

        OpenReport<TrialBalanceWindow>(win => win.ApplyDateRange(from, to));
    }

    private void OpenIncomeStatement()
    {
        if (!TryGetRange(out var from, out var to))
        {
            return;
        }

        // The financial year is taken from To, not From, with the start month loaded by
        // PreferCurrentPeriodAsync. A range that crosses a year boundary therefore opens the later
        // year.
        OpenReport<IncomeStatementWindow>(win => win.ApplyYear(FinancialYearCalendar.FinancialYearFor(to, _financialYearStartMonth)));
    }

    private void OpenBalanceSheet()
    {
        if (!TryGetRange(out var from, out var to))
        {
            return;
        }

        OpenReport<BalanceSheetWindow>(win => win.ApplyYear(FinancialYearCalendar.FinancialYearFor(to, _financialYearStartMonth)));
    }

    private void OpenCashBank()
    {
        if (!TryGetRange(out var from, out var to))
        {
            return;
        }

        OpenReport<CashBankBalancesWindow>(win => win.ApplyDateRange(from, to));
    }

    private void OpenDebtorAging()
    {
        // The aging windows only need an as-at date, so From is read but ignored.
        if (!TryGetRange(out _, out var to))
        {
            return;
        }

        OpenReport<DebtorAgeAnalysisWindow>(win => win.ApplyAsOfDate(to));
    }

    private void OpenSupplierAging()
    {
        if (!TryGetRange(out _, out var to))
        {
            return;
        }

        OpenReport<SupplierAgeAnalysisWindow>(win => win.ApplyAsOfDate(to));
    }

    private void OpenVatSummary()
    {
        if (!TryGetRange(out var from, out var to))
        {
            return;
        }

        OpenReport<VatSummaryWindow>(win => win.ApplyDateRange(from, to));
    }

    /// <summary>
    /// Resolves the report window from a new scope that lives as long as the window, set up by the
    /// Closed handler. The window is configured before it is opened, and any failure in resolving
    /// or configuring it is shown as a warning instead of being thrown.
    /// </summary>
    private void OpenReport<TWindow>(Action<TWindow> configure)
        where TWindow : Window
    {
        try
        {
            var scope = App.Services.CreateScope();
            var win = scope.ServiceProvider.GetRequiredService<TWindow>();
            configure(win);
            // The scope is disposed only when the window closes, so the scoped services the window
            // depends on stay alive while it is open.
            win.Closed += (_, _) => scope.Dispose();
            // The window is opened through the current host when one is set; the null-conditional
            // call skips opening when the host is null.
            RetailERP.Presentation.BackOffice.Services.BackOfficeWindowHost.Current?.Open(win, null);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Monthly Management Pack", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// An empty picker becomes default(DateTime), which is treated as missing and triggers the
    /// prompt. UpdateStatus also calls this, so an empty picker at that point shows the same
    /// prompt. A reversed range is swapped instead of rejected, so From on the 31st and To on the
    /// 1st become the 1st to the 31st.
    /// </summary>
    private bool TryGetRange(out DateTime from, out DateTime to)
    {
        from = (DpFrom.SelectedDate ?? default).Date;
        to = (DpTo.SelectedDate ?? default).Date;
        if (from == default || to == default)
        {
            MessageBox.Show(this, "Select a From and To date for the pack.", "Monthly Management Pack",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        if (from > to)
        {
            (from, to) = (to, from);
        }

        return true;
    }

    /// <summary>
    /// When the range is invalid, the previous status text is left unchanged.
    /// </summary>
    private void UpdateStatus()
    {
        if (TryGetRange(out var from, out var to))
        {
            TxtStatus.Text = $"Pack period: {from:yyyy-MM-dd} to {to:yyyy-MM-dd}. " +
                             "Print Overview uses year start→current with a separate page per report.";
        }
    }

    /// <summary>
    /// Access is granted if the current session user holds any one of these reporting permissions,
    /// not all of them. The evaluator is resolved from the root provider rather than a scope.
    /// </summary>
    private bool EnsurePermission()
    {
        var evaluator = App.Services.GetRequiredService<PermissionEvaluator>();
        var user = CurrentUserSession.Current;
        if (evaluator.Can(user, "reporting.trial_balance") ||
            evaluator.Can(user, "reporting.general_ledger") ||
            evaluator.Can(user, "reporting.debtor_statements") ||
            evaluator.Can(user, "reporting.creditor_balances") ||
            evaluator.Can(user, "reporting.vat_summary"))
        {
            return true;
        }

        MessageBox.Show(this, "You do not have permission to access the Monthly Management Pack.",
            "Monthly Management Pack", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private static Paragraph SectionHeading(string text) => new(new Bold(new Run(text)))
    {
        FontSize = 12,
        Margin = new Thickness(0, 10, 0, 4)
    };

    /// <summary>
    /// Formats with two decimals and group separators in the current culture; for example, 1234.5
    /// shows as "1,234.50" under a culture that uses a comma separator and a point decimal.
    /// </summary>
    private static string N(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// From is the first day of the month and To its last day, both as local dates without a time.
    /// </summary>
    private sealed record MonthChoice(string Label, DateTime From, DateTime To);

    /// <summary>
    /// Every amount is already rounded by RoundAging. OwedToCustomer defaults to zero, which is
    /// what supplier summaries always carry.
    /// </summary>
    private sealed record AgingSummary(
        decimal Bucket0To30,
        decimal Bucket31To60,
        decimal Bucket61To90,
        decimal Bucket91To120,
        decimal BucketOver120,
        decimal Total,
        int PartiesWithBalance,
        int Errored,
        decimal OwedToCustomer = 0m);
}
