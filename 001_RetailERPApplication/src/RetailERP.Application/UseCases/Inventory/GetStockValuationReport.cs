/*
 * Produces a stock valuation report from an infrastructure query port declared here as a nested
 * interface. ExecuteAsync runs the query once, copies each QueryRow into a ResultRow field by
 * field, and sums the rows' TotalValue into the report total. Row values are taken exactly as the
 * query supplies them. TotalValue is not recomputed from StockOnHand and UnitCost, and neither is
 * checked against it. QueryRow and ResultRow have the same shape, which keeps the port's contract
 * separate from what the application layer returns.
 */
using System.Linq;

namespace RetailERP.Application.UseCases.Inventory;

/// <summary>Builds a stock valuation report using the query port.</summary>
public sealed class GetStockValuationReport
{
    /// <summary>
    /// The only dependency; the report contains nothing the query does not return.
    /// </summary>
    private readonly IStockValuationReportQuery _query;

    public GetStockValuationReport(IStockValuationReportQuery query)
    {
        _query = query ?? throw new ArgumentNullException(nameof(query));
    }

    public async Task<Result> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var data = await _query.ExecuteAsync(cancellationToken).ConfigureAwait(false);
        // data.Rows is never null because the QueryResult constructor turns a null list into an
        // empty array; row order is preserved.
        var rows = data.Rows.Select(x => new ResultRow(
            x.ProductId,
            x.Sku,
            x.ProductName,
            x.StockOnHand,
            x.UnitCost,
            x.TotalValue)).ToList();

        // Sums only the supplied TotalValue fields, e.g. rows worth 25.00 and 5.00 give 30.00; an
        // empty report totals 0.
        var total = rows.Sum(x => x.TotalValue);
        return new Result(rows, total);
    }

    /// <summary>Report row output for the application layer.</summary>
    public sealed class ResultRow
    {
        public ResultRow(
            Guid productId,
            string sku,
            string productName,
            decimal stockOnHand,
            decimal unitCost,
            decimal totalValue)
        {
            ProductId = productId;
            // Null SKU and name become empty strings, so consumers never see null text.
            Sku = sku ?? string.Empty;
            ProductName = productName ?? string.Empty;
            StockOnHand = stockOnHand;
            UnitCost = unitCost;
            TotalValue = totalValue;
        }

        public Guid ProductId { get; }
        public string Sku { get; }
        public string ProductName { get; }
        public decimal StockOnHand { get; }
        public decimal UnitCost { get; }
        public decimal TotalValue { get; }
    }

    /// <summary>Report result with totals.</summary>
    public sealed class Result
    {
        public Result(IReadOnlyList<ResultRow> rows, decimal totalStockValue)
        {
            // A null row list becomes an empty array, keeping Rows safe to enumerate.
            Rows = rows ?? Array.Empty<ResultRow>();
            TotalStockValue = totalStockValue;
        }

        public IReadOnlyList<ResultRow> Rows { get; }
        public decimal TotalStockValue { get; }
    }

    /// <summary>Report query abstraction implemented by infrastructure.</summary>
    public interface IStockValuationReportQuery
    {
        /// <summary>
        /// Implementations return every row of the report in one call; paging and filtering are not
        /// offered.
        /// </summary>
        Task<QueryResult> ExecuteAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>Query port output contract.</summary>
    public sealed class QueryResult
    {
        public QueryResult(IReadOnlyList<QueryRow> rows)
        {
            // Same null-to-empty rule as Result, which the Select above depends on.
            Rows = rows ?? Array.Empty<QueryRow>();
        }

        public IReadOnlyList<QueryRow> Rows { get; }
    }

    /// <summary>Low-level query row.</summary>
    public sealed class QueryRow
    {
        public QueryRow(
            Guid productId,
            string sku,
            string productName,
            decimal stockOnHand,
            decimal unitCost,
            decimal totalValue)
        {
            ProductId = productId;
            Sku = sku ?? string.Empty;
            ProductName = productName ?? string.Empty;
            StockOnHand = stockOnHand;
            UnitCost = unitCost;
            TotalValue = totalValue;
        }

        public Guid ProductId { get; }
        public string Sku { get; }
        public string ProductName { get; }
        public decimal StockOnHand { get; }
        public decimal UnitCost { get; }
        public decimal TotalValue { get; }
    }
}
