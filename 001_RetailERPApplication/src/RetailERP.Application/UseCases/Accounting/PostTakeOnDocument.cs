/*
 * Validates a request to take on one outstanding document for a customer or supplier and rejects
 * it if the same document was already posted. It then builds a two-line journal between the
 * party's receivable or payable control account and account 3900, and passes that journal to
 * AddJournalEntry. ExecuteAsync drives the whole flow. ResolveSuspenseAccountAsync may seed the
 * default chart and save through the unit of work before the journal is built.
 * NextJournalNumberAsync derives the next TO number from the take-on journals already stored.
 */
namespace RetailERP.Application.UseCases.Accounting;

using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Accounting;
using RetailERP.Application.Dtos.Accounting;

/// <summary>
/// Posts a single take-on document — an outstanding customer invoice or
/// unallocated customer credit, or an outstanding supplier invoice or unallocated
/// supplier credit — against the opening-balance suspense account.
/// </summary>
public sealed class PostTakeOnDocument
{
    private readonly IAccountingRepository _accounting;
    private readonly ICompanySettingsRepository _companySettings;
    private readonly AddJournalEntry _addJournalEntry;
    /// <summary>
    /// Used only to save after seeding the default chart of accounts; the journal itself is saved
    /// by AddJournalEntry.
    /// </summary>
    private readonly IUnitOfWork _uow;

    public PostTakeOnDocument(
        IAccountingRepository accounting,
        ICompanySettingsRepository companySettings,
        AddJournalEntry addJournalEntry,
        IUnitOfWork uow)
    {
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _companySettings = companySettings ?? throw new ArgumentNullException(nameof(companySettings));
        _addJournalEntry = addJournalEntry ?? throw new ArgumentNullException(nameof(addJournalEntry));
        _uow = uow ?? throw new ArgumentNullException(nameof(uow));
    }

    public async Task<JournalEntryDto> ExecuteAsync(TakeOnDocumentRequest request, CancellationToken ct = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // Both the id and the code are required for either party kind, because customers are
        // matched by id and suppliers by code, and the code also goes on the control line and the
        // memo.
        if (request.PartyId == Guid.Empty || string.IsNullOrWhiteSpace(request.PartyCode))
            throw new InvalidOperationException("Select a customer or supplier.");

        var kind = request.IsCredit ? "credit" : "invoice";
        // The normalized number feeds both the duplicate filter and the stored reference, so the
        // check and the posting agree; the empty and length checks apply to the normalized value.
        var documentNumber = TakeOnDocuments.NormalizeDocumentNumber(request.DocumentNumber);
        if (documentNumber.Length == 0)
            throw new InvalidOperationException(request.IsCredit
                ? "Enter a reference for the credit balance (e.g. the credit note or overpayment reference from the previous system)."
                : "Enter the original invoice number from the previous system.");

        // Reject anything longer than 30 characters rather than silently truncating it.
        if (documentNumber.Length > 30)
            throw new InvalidOperationException($"The {kind} number is too long (maximum {30} characters).");

        // Rounding happens before the positivity check, so 0.004 becomes 0.00 and is rejected,
        // while 2.345 becomes 2.35.
        var amount = Math.Round(request.Amount, 2, MidpointRounding.AwayFromZero);
        if (amount <= 0m)
            throw new InvalidOperationException(request.IsCredit
                ? "Enter the credit balance as a positive amount."
                : "Enter the amount still outstanding on this invoice (greater than zero).");
        // Only the date parts are compared, so a document dated the same day as the posting passes
        // whatever the times.
        if (request.DocumentDate.Date > request.PostingDate.Date)
            throw new InvalidOperationException($"The original {kind} date cannot be after the take-on posting date.");

        var isCustomer = request.PartyKind == TakeOnPartyKind.Customer;

        // Identity of this document inside the posted journals (see TakeOnDocuments).
        var partyFilter = isCustomer
            ? TakeOnDocuments.CustomerFilter(request.PartyId)
            : TakeOnDocuments.SupplierFilter(request.PartyCode);
        // Only existence matters, so one row is fetched. The filter combines party, number and
        // credit flag, so the same number can be posted once as an invoice and once as a credit.
        var existing = await _accounting.SearchJournalEntriesAsync(
            fromUtc: null,
            toUtc: null,
            reference: TakeOnDocuments.DocumentFilter(partyFilter, documentNumber, request.IsCredit),
            skip: 0,
            take: 1,
            cancellationToken: ct).ConfigureAwait(false);
        if (existing.Count > 0)
            throw new InvalidOperationException(
                $"Take-on {kind} {documentNumber} has already been posted for {request.PartyCode}.");

        var settings = await _companySettings.GetAsync(ct).ConfigureAwait(false);
        var controlCode = isCustomer
            ? CompanyGlCodes.AccountsReceivable(settings)
            : CompanyGlCodes.AccountsPayable(settings);
        // The control account is resolved from company settings before the suspense lookup, so a
        // missing control account fails before any default chart is seeded.
        var control = await _accounting.GetAccountByCodeAsync(controlCode, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException((isCustomer ? "Accounts Receivable" : "Accounts Payable") +
                $" account {controlCode} not found in the Chart of Accounts.");

        // Every take-on posting balances against the opening-balance suspense account.
        var suspense = await ResolveSuspenseAccountAsync(ct).ConfigureAwait(false);

        // The amount is always positive; the direction follows from the party
        // kind and the credit flag:
        //
        //   Customer, invoice         : Dr CONTROL  / Cr SUSPENSE
        //   Customer, credit balance  : Dr SUSPENSE / Cr CONTROL
        //   Supplier, invoice         : Cr CONTROL  / Dr SUSPENSE
        //   Supplier, payment credit  : Dr CONTROL  / Cr SUSPENSE
        var reference = isCustomer
            ? TakeOnDocuments.CustomerReference(request.PartyId, documentNumber, request.DocumentDate, request.IsCredit)
            : TakeOnDocuments.SupplierReference(request.PartyCode, documentNumber, request.DocumentDate, request.IsCredit);
        var memo = $"Take-on {(request.IsCredit ? "credit " : string.Empty)}{documentNumber} dated {request.DocumentDate:yyyy-MM-dd} — {request.PartyCode} {request.PartyName}".Trim();
        // Only the control line's TargetCode gets the trimmed, upper-cased code; the memo keeps
        // the code as entered.
        var partyCode = request.PartyCode.Trim().ToUpperInvariant();

        // Worked cases: customer invoice is true != false, so the control account is debited.
        // Supplier invoice is false != false, so suspense is debited and control credited.
        // Customer credit is true != true, so suspense is debited. Supplier credit is false !=
        // true, so control is debited.
        var debitOnControl = isCustomer != request.IsCredit;
        var lines = debitOnControl
            ? new List<JournalEntryLineDto>
            {
                new(control.Id, amount, 0m, memo, TargetCode: partyCode, TargetName: request.PartyName),
                new(suspense.Id, 0m, amount, memo),
            }
            : new List<JournalEntryLineDto>
            {
                new(suspense.Id, amount, 0m, memo),
                new(control.Id, 0m, amount, memo, TargetCode: partyCode, TargetName: request.PartyName),
            };

        var journalNumber = await NextJournalNumberAsync(ct).ConfigureAwait(false);
        // The debit and credit totals are both the rounded amount, matching the two lines, and the
        // date is the posting date with its time dropped.
        var dto = new JournalEntryDto(
            Guid.NewGuid(),
            journalNumber,
            request.PostingDate.Date,
            reference,
            lines,
            amount,
            amount);

        // The returned entry is whatever AddJournalEntry produces from this DTO.
        return await _addJournalEntry.ExecuteAsync(dto, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves account 3900 OPENING BALANCE SUSPENSE, the counterpart on every
    /// take-on posting, seeding the default chart when the account is missing.
    /// </summary>
    private async Task<AccountDto> ResolveSuspenseAccountAsync(CancellationToken ct)
    {
        var account = await _accounting.GetAccountByCodeAsync(
            "3900", ct).ConfigureAwait(false);
        // Seeding runs only when the first lookup fails. The save comes before the second lookup
        // so that the re-read can find the seeded account.
        if (account is null)
        {
            // Missing → seeding the default chart creates it.
            await _accounting.EnsureDefaultChartOfAccountsAsync(ct).ConfigureAwait(false);
            await _uow.SaveChangesAsync(ct).ConfigureAwait(false);
            account = await _accounting.GetAccountByCodeAsync("3900", ct).ConfigureAwait(false);
        }

        if (account is null)
            throw new InvalidOperationException(
                "Account 3900 OPENING BALANCE SUSPENSE could not be created.");

        // The code exists but holds another account → stop rather than use the wrong account.
        if (account.Name.IndexOf("SUSPENSE", StringComparison.OrdinalIgnoreCase) < 0)
            throw new InvalidOperationException(
                $"Account {"3900"} is already used for \"{account.Name}\". " +
                $"Take-on needs {"3900"} to be the opening balance suspense account — ask your accountant to move that account to another code first.");

        return account;
    }

    private async Task<string> NextJournalNumberAsync(CancellationToken ct)
    {
        // Take-on documents are numbered TO000001…
        const string prefix = "TO";
        // Reads up to 100000 journals whose reference matches TAKEON| and takes their numbers as
        // the basis for the next one.
        var existing = await _accounting.SearchJournalEntriesAsync(
            fromUtc: null, toUtc: null, reference: "TAKEON|", skip: 0, take: 100000, cancellationToken: ct).ConfigureAwait(false);
        var max = existing.Select(j => j.JournalNumber ?? string.Empty)
            .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(n => int.TryParse(n[prefix.Length..], out var n1) ? n1 : 0)
            .DefaultIfEmpty(0).Max();
        // D6 pads the number to six digits; values above 999999 simply print with more digits.
        return $"{prefix}{max + 1:D6}";
    }
}
