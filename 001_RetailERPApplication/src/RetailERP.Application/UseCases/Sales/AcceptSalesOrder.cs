/*
 * Validates an accepted sales order request, upserts it through the sales repository and saves the
 * unit of work, returning the DTO the repository produced. All four argument checks throw before
 * the repository is called, so an invalid request never reaches the upsert.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Sales;

namespace RetailERP.Application.UseCases.Sales;

public sealed class AcceptSalesOrder
{
    private readonly ISalesRepository _sales;
    private readonly IUnitOfWork _uow;

    public AcceptSalesOrder(ISalesRepository sales, IUnitOfWork unitOfWork)
    {
        _sales = sales ?? throw new ArgumentNullException(nameof(sales));
        _uow = unitOfWork ?? throw new ArgumentNullException(nameof(unitOfWork));
    }

    public async Task<SalesOrderDto> ExecuteAsync(UpsertAcceptedSalesOrderDto dto, CancellationToken cancellationToken = default)
    {
        if (dto is null)
            throw new ArgumentNullException(nameof(dto));
        if (string.IsNullOrWhiteSpace(dto.SalesOrderNumber))
            throw new ArgumentException("Sales order number is required.", nameof(dto));
        if (dto.CustomerId == Guid.Empty)
            throw new ArgumentException("Customer is required.", nameof(dto));
        if (dto.Lines is null || dto.Lines.Count == 0)
            throw new ArgumentException("At least one sales order line is required.", nameof(dto));
        // No duplicate-number check runs before this call, unlike AcceptInvoice. saved is returned
        // only after SaveChangesAsync completes.
        var saved = await _sales.UpsertAcceptedSalesOrderAsync(dto, cancellationToken).ConfigureAwait(false);
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return saved;
    }
}
