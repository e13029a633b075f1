/*
 * Declares a sale-update use case whose ExecuteAsync takes a sale id and an untyped payload but
 * always throws NotSupportedException.
 */
namespace RetailERP.Application.UseCases.Sales;

public sealed class UpdateSaleUseCase
{
    public UpdateSaleUseCase()
    {
    }

    public Task<object> ExecuteAsync(
        Guid saleId,
        object dto,
        CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "UpdateSaleUseCase is not available: UpdateSaleDto does not exist in RetailERP.Application.Dtos.Sales.");
}
