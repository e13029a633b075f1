/*
 * Defines the exception type that domain constructors and methods throw when a business rule or a
 * required value fails.
 */
namespace RetailERP.Domain.Common
{
    public sealed class BusinessException : Exception
    {
        public BusinessException(string message) : base(message)
        {
        }
    }
}
