/*
 * Creates customer records: CreateCustomerUseCase passes the incoming DTO to the repository,
 * records a "Created" audit entry from the customer the repository returns when an AuditRecorder
 * was supplied, then saves through the unit of work and returns that customer. The audit step
 * reads the returned customer, so the entry carries the repository's Id, code and display name
 * rather than raw input.
 */
using RetailERP.Application.Abstractions.Persistence;
using RetailERP.Application.Dtos.Customers;
using RetailERP.Application.UseCases.Audit;


namespace RetailERP.Application.UseCases.Customers;



public sealed record CreateCustomerCommand(CreateCustomerDto Dto);



public sealed class CreateCustomerHandler
{

    private readonly ICustomerRepository _customers;



    public CreateCustomerHandler(ICustomerRepository customers)

    {

        _customers = customers ?? throw new ArgumentNullException(nameof(customers));

    }



    public async Task<CustomerDto> HandleAsync(CreateCustomerCommand command, CancellationToken ct = default)
    {
        await Task.CompletedTask.ConfigureAwait(false);
        throw new InvalidOperationException("CreateCustomerHandler is a stub and must NOT be used. Use CreateCustomerUseCase instead.");
    }

}



public sealed class CreateCustomerUseCase

{

    private readonly ICustomerRepository _customers;

    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Optional; when null the use case creates and saves the customer without any audit entry.
    /// </summary>
    private readonly AuditRecorder? _audit;



    public CreateCustomerUseCase(ICustomerRepository customers, IUnitOfWork uow, AuditRecorder? audit = null)

    {

        _customers = customers;

        _uow = uow;
        _audit = audit;

    }



    public async Task<CustomerDto> ExecuteAsync(CreateCustomerDto dto, CancellationToken cancellationToken = default)

    {

        var created = await _customers.CreateAsync(dto, cancellationToken).ConfigureAwait(false);

        if (_audit is not null)
            await _audit.RecordAsync("Created", "Customer", created.Id.ToString(), created.CustomerCode, $"Customer {created.DisplayName} created", null, null, cancellationToken).ConfigureAwait(false);

        // Runs after the audit step, so an exception from CreateAsync or RecordAsync ends the
        // method before SaveChangesAsync is called.
        await _uow.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return created;

    }

}
