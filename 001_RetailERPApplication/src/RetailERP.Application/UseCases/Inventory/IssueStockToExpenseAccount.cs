/*
 * Issues goods from stock for internal use and charges their cost to an expense account. It first
 * validates the request and then loads the product, the expense account by id and the inventory
 * account by trimmed code. Any missing record throws before anything is written. It then prices
 * the quantity, checks that posting is allowed at the posting time, records a negative stock
 * movement, and posts a two-line journal when the amount is positive. The journal debits the
 * expense account and credits the inventory account. An optional audit entry follows, then one
 * SaveChangesAsync, and the result reports the movement, journal, amount and account used.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Accounting;
using RetailERP.Application.Dtos.Inventory;
using RetailERP.Application.UseCases.Accounting;
using RetailERP.Application.UseCases.Audit;

namespace RetailERP.Application.UseCases.Inventory;

/// <summary>
/// A default PostedUtc means "now"; UnitCostOverride, when given, is used instead of the product's
/// cost.
/// </summary>
public sealed record IssueStockToExpenseRequest(
    Guid ProductId,
    decimal Quantity,
    Guid ExpenseAccountId,
    string InventoryAccountCode,
    string Reference,
    string PostedBy,
    DateTime PostedUtc = default,
    decimal? UnitCostOverride = null);

/// <summary>
/// Removes goods from stock for internal use-type transactions and debits an expense account.
/// </summary>
public sealed class IssueStockToExpenseAccount
{
    private readonly IInventoryRepository _inventory;
    private readonly IProductRepository _products;
    private readonly IAccountingRepository _accounting;
    private readonly IUnitOfWork _unitOfWork;
    private readonly EnsurePostingAllowedInCurrentFinancialPeriod _ensurePostingAllowed;
    private readonly AuditRecorder? _audit;

    public IssueStockToExpenseAccount(
        IInventoryRepository inventory,
        IProductRepository products,
        IAccountingRepository accounting,
        IUnitOfWork unitOfWork,
        EnsurePostingAllowedInCurrentFinancialPeriod? ensurePostingAllowed = null,
        AuditRecorder? audit = null)
    {
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _products = products ?? throw new ArgumentNullException(nameof(products));
        _accounting = accounting ?? throw new ArgumentNullException(nameof(accounting));
        _unitOfWork = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
        // When no period check is supplied, one is built over the same accounting repository.
        _ensurePostingAllowed = ensurePostingAllowed ?? new EnsurePostingAllowedInCurrentFinancialPeriod(accounting);
        _audit = audit;
    }

    public async Task<IssueStockToExpenseResult> ExecuteAsync(
        IssueStockToExpenseRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        if (request.ProductId == Guid.Empty)
            throw new ArgumentException("Product is required.", nameof(request));

        if (request.ExpenseAccountId == Guid.Empty)
            throw new ArgumentException("Expense account is required.", nameof(request));

        // Quantity is positive here and negated when the movement is recorded.
        if (request.Quantity <= 0m)
            throw new ArgumentException("Quantity must be greater than zero.", nameof(request));

        if (string.IsNullOrWhiteSpace(request.InventoryAccountCode))
            throw new ArgumentException("Inventory account code is required.", nameof(request));

        var product = await _products.GetByIdAsync(request.ProductId, cancellationToken).ConfigureAwait(false)
                      ?? throw new InvalidOperationException("Product not found.");

        var expenseAccount = await _accounting
                                 .GetAccountByIdAsync(request.ExpenseAccountId, cancellationToken)
                                 .ConfigureAwait(false)
                             ?? throw new InvalidOperationException("Expense account not found.");

        // The code is trimmed for the lookup, but the error message shows it as supplied.
        var inventoryAccount = await _accounting
                                   .GetAccountByCodeAsync(request.InventoryAccountCode.Trim(), cancellationToken)
                                   .ConfigureAwait(false)
                               ?? throw new InvalidOperationException(
                                   $"Inventory account {request.InventoryAccountCode} was not found.");

        // Cost falls back from the override to the product's CostExVat and then to 0; a zero cost
        // still moves stock but posts no journal.
        var unitCost = request.UnitCostOverride ?? product.CostExVat ?? 0m;
        if (unitCost < 0m)
            throw new ArgumentException("Unit cost cannot be negative.", nameof(request));

        // Rounded to two decimals, away from zero: 3 × 1.235 = 3.705 gives 3.71, and 2.5 × 0.333 =
        // 0.8325 gives 0.83.
        var amount = DecimalRound2(request.Quantity * unitCost);
        // default(DateTime) is the "not given" value, and the resolved time is used for the period
        // check, movement, journal and audit.
        var whenUtc = request.PostedUtc == default
            ? DateTime.UtcNow
            : request.PostedUtc;

        // Runs before any repository write, so if it throws, no movement or journal is added.
        await _ensurePostingAllowed.ExecuteAsync(whenUtc, cancellationToken).ConfigureAwait(false);

        var movementId = Guid.NewGuid();

        // The fallback reference uses local time (yyyyMMdd-HHmm), not whenUtc.
        var reference = string.IsNullOrWhiteSpace(request.Reference)
            ? $"ISSUE {DateTime.Now:yyyyMMdd-HHmm}"
            : request.Reference.Trim();

        // The expense account's code and name are stored as the movement reason, so the stock
        // history shows where the goods went.
        var reason = $"Internal Use — {expenseAccount.Code} {expenseAccount.Name}";

        await _inventory.AddStockMovementAsync(
            new StockMovementDto(
                movementId,
                request.ProductId,
                -request.Quantity,
                whenUtc,
                reason,
                reference)
            {
                CreatedBy = request.PostedBy
            },
            cancellationToken).ConfigureAwait(false);

        Guid? journalId = null;
        string? journalNumber = null;

        // Zero-value issues skip the journal, leaving journalId and journalNumber null in the
        // audit entry and the result.
        if (amount > 0m)
        {
            journalId = Guid.NewGuid();
            // The number combines the posting date with the first 8 characters of the movement id,
            // tying the journal to its movement.
            journalNumber = $"ISSUE-{whenUtc:yyyyMMdd}-{movementId.ToString()[..8]}";

            // Debit and credit lines carry the same rounded amount, and both header totals equal
            // it, so the entry balances.
            var journal = new JournalEntryDto(
                journalId.Value,
                journalNumber,
                whenUtc,
                $"ISSUE|{product.Sku}|{reference}",
                new List<JournalEntryLineDto>
                {
                    new(
                        expenseAccount.Id,
                        amount,
                        0m,
                        $"{product.Sku} — {product.Name} x {request.Quantity:0.####}",
                        null,
                        null,
                        null),
                    new(
                        inventoryAccount.Id,
                        0m,
                        amount,
                        $"Inventory issue {product.Sku}",
                        null,
                        null,
                        null)
                },
                amount,
                amount);

            await _accounting.AddJournalEntryAsync(journal, cancellationToken).ConfigureAwait(false);
        }

        if (_audit is not null)
        {
            await _audit.RecordAsync(
                    "Adjusted",
                    "StockMovement",
                    movementId.ToString(),
                    reference,
                    $"Issued {request.Quantity:N3} of {product.Sku} to {expenseAccount.Code}",
                    new Dictionary<string, string?>
                    {
                        ["productId"] = request.ProductId.ToString(),
                        ["expenseAccountId"] = request.ExpenseAccountId.ToString(),
                        ["amount"] = amount.ToString("N2"),
                        ["journalId"] = journalId?.ToString()
                    },
                    whenUtc,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // A single save after the movement, the journal and the audit entry.
        await _unitOfWork.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return new IssueStockToExpenseResult(
            movementId,
            journalId,
            journalNumber,
            amount,
            unitCost,
            expenseAccount.Code,
            expenseAccount.Name);
    }

    /// <summary>
    /// Away-from-zero rounding avoids banker's rounding, so values ending in 5 always round up in
    /// magnitude.
    /// </summary>
    private static decimal DecimalRound2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
