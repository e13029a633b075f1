/*
 * Looks up one customer by id: GetCustomerByIdUseCase forwards the id and cancellation token to
 * the repository and returns its result unchanged.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Customers;

namespace RetailERP.Application.UseCases.Customers;

public sealed record GetCustomerByIdQuery(Guid CustomerId);

public sealed class GetCustomerByIdHandler
{
    private readonly ICustomerRepository _customers;

    public GetCustomerByIdHandler(ICustomerRepository customers)
    {
        // A null repository fails at construction rather than on first use.
        _customers = customers ?? throw new ArgumentNullException(nameof(customers));
    }

    public async Task<CustomerDto?> HandleAsync(GetCustomerByIdQuery query, CancellationToken ct = default)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        throw new InvalidOperationException("GetCustomerByIdHandler uses placeholder mapping and must NOT be used. Use GetCustomerByIdUseCase instead.");
    }
}

public sealed class GetCustomerByIdUseCase
{
    private readonly ICustomerRepository _customers;

    public GetCustomerByIdUseCase(ICustomerRepository customers)
    {
        _customers = customers;
    }

    /// <summary>
    /// The nullable result lets callers tell a missing customer from a found one without catching
    /// an exception.
    /// </summary>
    public Task<CustomerDto?> ExecuteAsync(Guid customerId, CancellationToken cancellationToken = default)
        => _customers.GetByIdAsync(customerId, cancellationToken);
}
