/*
 * Sealed exception that carries only a message string.
 */
namespace RetailERP.Domain.Common
{
    public sealed class DomainRuleException : Exception
    {
        public DomainRuleException(string message) : base(message)
        {
        }
    }
}
