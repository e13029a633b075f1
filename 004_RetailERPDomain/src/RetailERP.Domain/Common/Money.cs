/*
 * Holds an amount paired with a currency code and compares by value through ValueObject. The
 * constructor normalises the currency, so differently written codes end up as the same value.
 */
namespace RetailERP.Domain.Common
{
    public sealed class Money : ValueObject
    {
        public Money(decimal amount, string currency)
        {
            // A null, empty or whitespace-only currency is rejected with ArgumentException, not
            // BusinessException.
            if (string.IsNullOrWhiteSpace(currency))
            {
                throw new ArgumentException("Currency is required.", nameof(currency));
            }

            Amount = amount;
            // For example " usd " is stored as "USD", so Money(5, "usd") equals Money(5, "USD").
            Currency = currency.Trim().ToUpperInvariant();
        }

        public decimal Amount { get; }

        public string Currency { get; }

        /// <summary>
        /// Both the amount and the currency must match for two values to be equal, and the amount
        /// is compared as a decimal, so 10.0 and 10.00 match.
        /// </summary>
        protected override IEnumerable<object> GetEqualityComponents()
        {
            yield return Amount;
            yield return Currency;
        }

        public override string ToString()
        {
            // Prints the code, then the amount with two decimals in the current culture's number
            // format.
            return $"{Currency} {Amount:n2}";
        }
    }
}
