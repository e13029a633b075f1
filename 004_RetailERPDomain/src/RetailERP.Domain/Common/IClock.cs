/*
 * Abstracts reading the current UTC time so callers can supply their own time source.
 */
namespace RetailERP.Domain.Common
{
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
