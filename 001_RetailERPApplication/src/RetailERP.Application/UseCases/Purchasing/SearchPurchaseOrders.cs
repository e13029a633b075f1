/*
 * Checks paging arguments and normalises the search text, then returns one page of purchase order
 * list items from the repository.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos;

namespace RetailERP.Application.UseCases.Purchasing;

public sealed class SearchPurchaseOrders
{
    private readonly IPurchasingRepository _purchasing;

    public SearchPurchaseOrders(IPurchasingRepository purchasing)
    {
        _purchasing = purchasing ?? throw new ArgumentNullException(nameof(purchasing));
    }

    public Task<IReadOnlyList<PurchaseOrderListItemDto>> ExecuteAsync(
        string? searchText,
        int skip,
        int take,
        CancellationToken ct = default)
    {
        // skip 0 with take 20 asks for the first page. A negative skip or a take of zero or less
        // throws before the repository is called.
        if (skip < 0) throw new ArgumentOutOfRangeException(nameof(skip), "skip must be >= 0.");
        if (take <= 0) throw new ArgumentOutOfRangeException(nameof(take), "take must be > 0.");

        // Null, empty and whitespace search text all become null, and any other text is trimmed.
        var term = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim();
        // The repository task is returned directly without awaiting, so its exceptions surface
        // when the caller awaits it.
        return _purchasing.SearchPurchaseOrdersListAsync(term, skip, take, ct);
    }
}
