/*
 * Implements IClock by returning the machine's current UTC time.
 */
namespace RetailERP.Domain.Common
{
    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
