/*
 * Receives goods against a supplier account from the purchase order dialog, and can also post
 * non-stock expenses and register fixed assets. On accept it checks the user's permission,
 * validates the header and lines, and settles a free GRV number. It then captures serial numbers
 * when the licence and the products call for them, and stores the GRV through the CreateGrv use
 * case. It marks any source purchase order received. Any expense lines are then posted as one
 * balanced journal against accounts payable, and capital lines are registered as fixed assets.
 * Errors are reported in a message box and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using InfrastructureAccountEntity = RetailERP.Infrastructure.Persistence.AccountEntity;
using InfrastructureJournalEntryEntity = RetailERP.Infrastructure.Persistence.JournalEntryEntity;
using InfrastructureJournalEntryLineEntity = RetailERP.Infrastructure.Persistence.JournalEntryLineEntity;
using InfrastructureProductEntity = RetailERP.Infrastructure.Persistence.ProductEntity;
using InfrastructureSupplierEntity = RetailERP.Infrastructure.Persistence.SupplierEntity;
using Microsoft.Extensions.Configuration;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using RetailERP.Application.Accounting;
using RetailERP.Application.Abstractions.Services;
using RetailERP.Application.Dtos.FixedAssets;
using RetailERP.Application.Security;
using RetailERP.Application.UseCases.FixedAssets;
using static RetailERP.Application.UseCases.Purchasing.CreateGrv;
using RetailERP.Application.UseCases.Sales;
using RetailERP.Application.UseCases.SerialNumbers;
using RetailERP.Infrastructure.Persistence;
using RetailERP.Presentation.BackOffice.Licence;
using RetailERP.Presentation.BackOffice.Services;
using RetailERP.Presentation.BackOffice.Security;
using RetailERP.Presentation.BackOffice.Views.SerialNumbers;

namespace RetailERP.Presentation.BackOffice.Views.Purchasing;

public partial class ReceivePurchaseOrderDialog : Window
{
    private async void Accept_Click(object sender, RoutedEventArgs e)
    {
        var user = CurrentUserSession.Current;
        // The permission check runs before the button is disabled, so a refused user leaves the
        // dialog unchanged.
        if (!PurchasingPermissionHelper.EnsureCanPostGrv(new PermissionEvaluator(), user, this))
            return;

        // Disabling Accept stops a second click from starting another save while the awaits below
        // are pending; the finally block turns it back on.
        btnAccept.IsEnabled = false;

        try
        {
            // A null text box value is treated as empty, so a missing account fails with the same
            // validation message as a blank one.
            var accountCode = (txtAccount.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(accountCode))
                throw new InvalidOperationException("Supplier account is required.");

            // Grid rows with no product chosen or a quantity of zero or less are dropped, not
            // rejected, so placeholder rows do not block saving.
            var nonEmptyLines = _lines
                .Where(x => x.ProductId != Guid.Empty && x.Quantity > 0m)
                .ToList();

            if (nonEmptyLines.Count == 0)
                throw new InvalidOperationException("At least one item line is required.");

            var utcNow = DateTime.UtcNow;
            // The date box is parsed with the current culture; text that does not parse falls back
            // to the current UTC time, not to an error.
            var grvDate = DateTime.TryParse(txtDate.Text, out var parsedDate)
                ? parsedDate
                : utcNow;

            var reference = (txtDocumentNumber.Text ?? string.Empty).Trim();
            // A blank document number is filled from the GRV number sequence and written back to
            // the box, so the user sees the number that will be saved.
            if (string.IsNullOrWhiteSpace(reference))
            {
                reference = await GetNextGrvNumberAsync().ConfigureAwait(true);
                txtDocumentNumber.Text = reference;
            }

            // A reference already used for this supplier account is swapped for the next sequence
            // number, and the status bar reports the change.
            if (await IsExistingPoGrvReferenceUsedAsync(accountCode, reference).ConfigureAwait(true))
            {
                reference = await GetNextGrvNumberAsync().ConfigureAwait(true);
                txtDocumentNumber.Text = reference;
                Status("Previous GRV number already used. New number assigned: " + reference);
            }

            var connectionString = ResolveConnectionString();

            // A context built here for this click only is disposed when the try block ends, so
            // entities loaded from it are not used after the dialog closes.
            var options = new DbContextOptionsBuilder<RetailErpDbContext>()
                .UseBooks(connectionString)
                .Options;

            await using var db = new RetailErpDbContext(options);

                var supplier = await ResolveSupplierAsync(db, accountCode).ConfigureAwait(true);

                if (supplier is null)
                    throw new InvalidOperationException("Supplier could not be resolved for this GRV.");

                var paymentTermsInput = (txtTerms.Text ?? string.Empty).Trim();
                DateTime? dueDateOverride = null;

                // Terms text that reads as a date, in the current culture first and then the
                // invariant culture, becomes a fixed due date with the time removed.
                if (DateTime.TryParse(paymentTermsInput, CultureInfo.CurrentCulture, DateTimeStyles.None, out var parsedDueDate)
                    || DateTime.TryParse(paymentTermsInput, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDueDate))
                {
                    dueDateOverride = parsedDueDate.Date;
                }

                // The supplier's stored payment days are passed as the default for terms text that
                // gives no day count; the override date, when set, is handed to the due date
                // calculation alongside the days.
                var paymentTermsDays = SupplierPaymentTerms.ParseTermsDays(paymentTermsInput, supplier.PaymentTermsDays);
                var dueDate = SupplierPaymentTerms.ComputeDueDate(grvDate, dueDateOverride, paymentTermsDays);

                IReadOnlyDictionary<Guid, IReadOnlyList<string>>? serialsByProduct = null;
                IReadOnlyDictionary<string, IReadOnlyList<RetailERP.Application.Dtos.SerialNumbers.SerialComponentCapture>>? componentsBySerial = null;
                // Serial capture runs only when the licence enables serial tracking; otherwise
                // both serial maps stay null and the GRV lines carry no serials.
                if (LicenceFeatureService.HasSerialTracking)
                {
                    var productIds = nonEmptyLines.Select(x => x.ProductId).Distinct().ToList();
                    // One untracked query fetches the tracking flags for all distinct products on
                    // the GRV instead of one query per line.
                    var trackInfo = await db.Products.AsNoTracking()
                        .Where(p => productIds.Contains(p.Id))
                        .Select(p => new { p.Id, p.Sku, p.Name, p.TrackSerialNumbers, p.TrackSubSerialNumbers })
                        .ToListAsync().ConfigureAwait(true);

                    var serialCaptureLines = nonEmptyLines
                        .Select(x =>
                        {
                            var info = trackInfo.FirstOrDefault(p => p.Id == x.ProductId);
                            // Lines whose product is not found or tracks neither serials nor
                            // sub-serials get no capture row.
                            if (info is null || (!info.TrackSerialNumbers && !info.TrackSubSerialNumbers))
                                return null;
                            return new SerialCaptureLine(
                                ProductId: x.ProductId,
                                Sku: info.Sku,
                                Name: info.Name,
                                Quantity: (int)x.Quantity,
                                TrackSerialNumbers: info.TrackSerialNumbers,
                                TrackSubSerialNumbers: info.TrackSubSerialNumbers);
                        })
                        .Where(x => x is not null)
                        .Cast<SerialCaptureLine>()
                        .ToList();

                    if (serialCaptureLines.Count > 0)
                    {
                        var serialDlg = new SerialCaptureDialog(serialCaptureLines) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                        // Cancelling the serial dialog, or closing it without a result, ends the
                        // accept before anything is stored.
                        if (serialDlg.ShowDialog() != true || serialDlg.Result is null)
                        {
                            btnAccept.IsEnabled = true;
                            return;
                        }
                        serialsByProduct = serialDlg.Result;
                        componentsBySerial = serialDlg.ComponentsBySerial;
                    }
                }

                // The GRV is stored by the use case before any purchase order update or journal,
                // so a later failure leaves the GRV saved.
                var grvId = await _createGrv.ExecuteAsync(
                    supplier.Id,
                    grvDate,
                    reference,
                    nonEmptyLines.Select(x => new RetailERP.Application.UseCases.Purchasing.CreateGrv.Line(
                        ProductId: x.ProductId,
                        Quantity: x.Quantity,
                        CostExVat: x.CostExcl,
                        VatAmount: x.Tax,
                        CostInclVat: x.CostIncl,
                        LineTotal: x.TotalIncl,
                        SerialNumbers: serialsByProduct?.GetValueOrDefault(x.ProductId),
                        ComponentsBySerial: componentsBySerial
                    )).ToList(),
                    dueDate,
                    CancellationToken.None).ConfigureAwait(true);

                // Only a dialog opened from an existing, non-empty purchase order id updates that
                // order and sets ResultPurchaseOrderId for the caller.
                if (_existingPurchaseOrderId is Guid poId && poId != Guid.Empty)
                {
                    await _purchasingRepo
                        .MarkPurchaseOrderReceivedAsync(poId, CancellationToken.None)
                        .ConfigureAwait(true);

                    // The purchase order change is saved through the injected unit of work,
                    // separately from the context created above.
                    await _uow.SaveChangesAsync(CancellationToken.None).ConfigureAwait(true);

                    ResultPurchaseOrderId = poId;
                    Status($"GRV saved against PO: {reference} ({grvId})");
                }

                Status($"GRV saved successfully: {reference} ({grvId})");

                // --- Post expense lines as journal entry ---
                if (_expenseLines.Count > 0)
                {
                    // Configured control accounts are used when present; the quoted codes are the
                    // fallbacks.
                    var apCode = ResolveGlAccountCode(s => s.AccountsPayable, "2100");
                    var vatInputCode = ResolveGlAccountCode(s => s.VatInput, "2210");

                    var apAccount = await db.Accounts
                    .FirstOrDefaultAsync(a => a.IsActive && a.Code == apCode)
                    .ConfigureAwait(true);

                    // When the payables account is missing, no expense journal is posted and no
                    // capital lines are registered, and no message says so.
                    if (apAccount is not null)
                    {
                        var journalId = Guid.NewGuid();
                        // Example: expense lines with totals 115 and 57.50 and ex-VAT amounts 100
                        // and 50 give grandTotal 172.50, an ex-VAT sum of 150 and vatInput 22.50.
                        var grandTotal = _expenseLines.Sum(x => x.Total);
                        var totalVat = _expenseLines.Sum(x => x.AmountExVat);
                        var vatInput = grandTotal - totalVat;

                    // The journal number and reference carry the GRV reference and supplier code,
                    // and the memo says Capital when any expense line is a capital asset.
                    var journal = new InfrastructureJournalEntryEntity
                    {
                        Id = journalId,
                        EntryDateUtc = grvDate,
                        JournalNumber = $"EXP-{reference}",
                        Reference = $"EXP|SUP:{supplier.SupplierCode.Trim()}|REF:{reference}",
                        Memo = _expenseLines.Any(x => x.IsCapitalAsset)
                            ? $"GRV Non-Stock / Capital — {accountCode} — {reference}"
                            : $"GRV Non-Stock Expenses — {accountCode} — {reference}",
                        TotalDebit = grandTotal,
                        TotalCredit = grandTotal,
                        Lines = new List<InfrastructureJournalEntryLineEntity>()
                    };

                    // Each expense line debits its own account with its ex-VAT amount and records
                    // its VAT as tax on the line.
                    foreach (var line in _expenseLines)
                    {
                        journal.Lines.Add(new InfrastructureJournalEntryLineEntity
                        {
                            Id = Guid.NewGuid(),
                            JournalEntryId = journalId,
                            AccountId = line.AccountId,
                            Description = line.IsCapitalAsset
                                ? $"Capital asset — {line.Description}"
                                : line.Description,
                            Debit = line.AmountExVat,
                            Credit = 0m,
                            TaxAmount = line.VatAmount
                        });
                    }

                    var vatPosted = false;
                    // Input VAT is posted to its own line only when positive, the business is
                    // VAT-registered and the VAT account exists; in the example this line debits
                    // 22.50.
                    if (vatInput > 0m && _isVatRegistered)
                    {
                        var vatInputAccount = await db.Accounts
                            .FirstOrDefaultAsync(a => a.IsActive && a.Code == vatInputCode)
                            .ConfigureAwait(true);

                        if (vatInputAccount is not null)
                        {
                            journal.Lines.Add(new InfrastructureJournalEntryLineEntity
                            {
                                Id = Guid.NewGuid(),
                                JournalEntryId = journalId,
                                AccountId = vatInputAccount.Id,
                                Description = $"VAT Input — {reference}",
                                Debit = vatInput,
                                Credit = 0m
                            });
                            vatPosted = true;
                        }
                    }

                    // Without a VAT line, each expense line's debit is grossed up by its VAT and
                    // its tax cleared, so 100 becomes 115 and 50 becomes 57.50. Zip pairs the
                    // journal lines with the expense lines in order. That only works because
                    // neither the VAT line nor the AP line has been added yet, so this must stay
                    // before the AP line below.
                    if (!vatPosted)
                    {
                        foreach (var (jl, el) in journal.Lines.Zip(_expenseLines))
                        {
                            jl.Debit += el.Total - el.AmountExVat;
                            jl.TaxAmount = 0m;
                        }
                    }

                    // The payables credit equals grandTotal, so debits and credits balance in both
                    // the VAT and the no-VAT case: 100 + 50 + 22.50 or 115 + 57.50, against
                    // 172.50.
                    journal.Lines.Add(new InfrastructureJournalEntryLineEntity
                    {
                        Id = Guid.NewGuid(),
                        JournalEntryId = journalId,
                        AccountId = apAccount.Id,
                        Description = $"AP — {accountCode} — {reference}",
                        Debit = 0m,
                        Credit = grandTotal,
                        TaxAmount = vatInput
                    });

                    db.JournalEntries.Add(journal);
                    // The journal is saved through this dialog's own context; an exception here
                    // shows the error and keeps the window open with the GRV already stored.
                    await db.SaveChangesAsync().ConfigureAwait(true);

                    // The audit entry is written only after the journal has been saved.
                    await AuditSideEffects.RecordAsync("Posted", "JournalEntry",
                        journalId.ToString(), reference,
                        $"GRV non-stock expense journal posted for {accountCode}")
                        .ConfigureAwait(true);

                        // --- Register capital assets in Fixed Asset Register ---
                        var capitalLines = _expenseLines.Where(x => x.IsCapitalAsset).ToList();

                    if (capitalLines.Count > 0)
                    {
                        // The accounts coded 1590 and 6510 are both required; if either is missing
                        // or inactive, no capital line is registered and the status bar says so.
                        var assetAccount = await db.Accounts
                            .AsNoTracking()
                            .FirstOrDefaultAsync(a => a.IsActive && a.Code == "1590")
                            .ConfigureAwait(true);

                        var deprAccount = await db.Accounts
                            .AsNoTracking()
                            .FirstOrDefaultAsync(a => a.IsActive && a.Code == "6510")
                            .ConfigureAwait(true);

                        if (assetAccount is not null && deprAccount is not null)
                        {
                            foreach (var line in capitalLines)
                            {
                                // Capital lines without a category or a useful life are skipped.
                                if (line.Category is null || line.UsefulLifeMonths is null) continue;

                                // The asset uses the expense line's own account and its ex-VAT
                                // cost. No acquisition journal is requested, since the journal
                                // above has already debited that account. The 1590 account is
                                // passed as accumulated depreciation and the 6510 account as
                                // depreciation expense.
                                await _registerFixedAsset.ExecuteAsync(
                                    new RegisterFixedAssetRequest(
                                    Description: line.Description,
                                    Category: line.Category.Value,
                                    AssetAccountId: line.AccountId,
                                    AccumulatedDepreciationAccountId: assetAccount.Id,
                                    DepreciationExpenseAccountId: deprAccount.Id,
                                    AcquisitionDateUtc: grvDate,
                                    AcquisitionCost: line.AmountExVat,
                                    0m,
                                    ResidualValue: line.ResidualValue ?? 0m,
                                    UsefulLifeMonths: line.UsefulLifeMonths.Value,
                                    CreditAccountId: Guid.Empty,
                                    IsOpeningBalance: false,
                                    PostAcquisitionJournal: false,
                                    Notes: null, SupplierReference: reference, SerialNumber: null,
                                    PostedBy: CurrentUserSession.Current?.UserName
                                ),
                                    CancellationToken.None)
                                .ConfigureAwait(true);
                            }

                            Status($"GRV saved and {capitalLines.Count} fixed asset(s) registered from capital lines.");
                        }
                        else
                        {
                            Status("GRV saved but fixed assets were not registered — missing 1590 or 6510 accounts.");
                        }
                    }
                }
            }

            // The dialog closes with a true result only when every step above has completed.
            DialogCloseHelper.Close(this, true);
        }
        catch (Exception ex)
        {
            // Validation failures raised above show just their message; any other exception shows
            // its full text, including the stack trace, in the box and the status bar.
            var msg = ex is InvalidOperationException ? ex.Message : ex.ToString();

            MessageBox.Show(
                this,
                msg,
                "GRV Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Status(msg);
        }
        finally
        {
            // Re-enabling here covers every exit, including the early return after the serial
            // dialog is cancelled.
            btnAccept.IsEnabled = true;
        }
    }
}
