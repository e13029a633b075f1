/*
 * Pairs a command record that wraps CreateSaleDto with a handler whose HandleAsync throws
 * InvalidOperationException for any command it receives.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;
using RetailERP.Application.UseCases.Accounting;

namespace RetailERP.Application.UseCases.Sales;

public sealed record CreateSaleCommand(CreateSaleDto Dto);

/// <summary>Stub – do NOT use for real sales; any call throws. Use CreateSaleUseCase instead.</summary>
public sealed class CreateSaleHandler
{
    private readonly ISalesRepository _sales;

    public CreateSaleHandler(ISalesRepository sales)
    {
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
    }

    public async Task<SaleDto> HandleAsync(CreateSaleCommand command, CancellationToken ct = default)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        // The throw happens inside an async method, so callers see it when they await the returned
        // Task, not at the call itself.
        throw new InvalidOperationException(
            "CreateSaleHandler is a stub and must NOT be used. Use CreateSaleUseCase instead.");
    }
}
