/*
 * Searches serial numbers by passing optional serial text, product SKU and status filters, plus
 * skip and take paging values, unchanged to the repository. The constructor rejects a null
 * repository, so ExecuteAsync can call it without further checks.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.SerialNumbers;

namespace RetailERP.Application.UseCases.SerialNumbers;

public sealed class SearchSerialNumbers
{
    private readonly ISerialNumberRepository _serials;

    public SearchSerialNumbers(ISerialNumberRepository serials)
    {
        _serials = serials ?? throw new ArgumentNullException(nameof(serials));
    }

    public Task<IReadOnlyList<SerialNumberDto>> ExecuteAsync(
        string? serialNumber,
        string? productSku,
        string? status,
        int skip = 0,
        int take = 200,
        CancellationToken ct = default)
        => _serials.SearchAsync(serialNumber, productSku, status, skip, take, ct);
}
