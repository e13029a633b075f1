/*
 * Exposes the current UTC time as a property behind an interface.
 */
namespace RetailERP.Application.Abstractions.Services;

public interface IClock
{
    DateTime UtcNow { get; }
}
