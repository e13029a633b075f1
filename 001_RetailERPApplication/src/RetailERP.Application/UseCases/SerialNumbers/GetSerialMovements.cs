/*
 * Returns the movement history of one serial number by passing its id and cancellation token
 * straight to the serial number repository, with no checks or reshaping in this class.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.SerialNumbers;

namespace RetailERP.Application.UseCases.SerialNumbers;

public sealed class GetSerialMovements
{
    private readonly ISerialNumberRepository _serials;

    public GetSerialMovements(ISerialNumberRepository serials)
    {
        _serials = serials ?? throw new ArgumentNullException(nameof(serials));
    }

    public Task<IReadOnlyList<SerialMovementDto>> ExecuteAsync(Guid serialNumberId, CancellationToken ct = default)
        => _serials.GetMovementsForSerialAsync(serialNumberId, ct);
}
