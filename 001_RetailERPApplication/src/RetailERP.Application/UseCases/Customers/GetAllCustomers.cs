/*
 * Returns every customer by passing straight through to the repository's GetAllAsync, with no
 * filtering, mapping or paging added in this class.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Customers;

namespace RetailERP.Application.UseCases.Customers;

public sealed class GetAllCustomersUseCase
{
    private readonly ICustomerRepository _customers;

    public GetAllCustomersUseCase(ICustomerRepository customers)
    {
        _customers = customers;
    }

    public Task<IReadOnlyList<CustomerDto>> ExecuteAsync(CancellationToken cancellationToken = default)
        => _customers.GetAllAsync(cancellationToken);
}
