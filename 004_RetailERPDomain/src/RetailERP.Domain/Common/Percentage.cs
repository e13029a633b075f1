/*
 * Wraps a decimal percentage that the constructor limits to the inclusive range 0 to 100, and
 * compares by that number through ValueObject.
 */
namespace RetailERP.Domain.Common
{
    public sealed class Percentage : ValueObject
    {
        public Percentage(decimal value)
        {
            // Both 0 and 100 are accepted, and so are fractions such as 12.5. A value like 100.01
            // or -0.5 throws.
            if (value < 0 || value > 100)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "Percentage must be between 0 and 100.");
            }

            Value = value;
        }

        public decimal Value { get; }

        protected override IEnumerable<object> GetEqualityComponents()
        {
            yield return Value;
        }

        public override string ToString()
        {
            // For example 12.5 is shown as "12.50%".
            return $"{Value:n2}%";
        }
    }
}
