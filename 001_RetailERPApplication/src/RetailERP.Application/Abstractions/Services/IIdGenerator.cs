/*
 * Produces new Guid values through a one-method interface.
 */
namespace RetailERP.Application.Abstractions.Services;

public interface IIdGenerator
{
    Guid NewGuid();
}
