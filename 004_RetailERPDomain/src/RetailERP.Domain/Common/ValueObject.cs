/*
 * Base for types that are equal when their ordered component lists are equal. Money and Percentage
 * use it for equality and hashing.
 */
namespace RetailERP.Domain.Common
{
    public abstract class ValueObject
    {
        protected abstract IEnumerable<object> GetEqualityComponents();

        public override bool Equals(object? obj)
        {
            // Objects must have exactly the same runtime type, so instances of different
            // subclasses are never equal, even when their components match.
            if (obj is null || obj.GetType() != GetType())
            {
                return false;
            }

            var other = (ValueObject)obj;
            // Components are compared pairwise and in order, so the order in which a subclass
            // yields them matters.
            return GetEqualityComponents().SequenceEqual(other.GetEqualityComponents());
        }

        public override int GetHashCode()
        {
            // Folds each component into a running hash that starts at 0, so values that are equal
            // also hash the same.
            return GetEqualityComponents()
                .Aggregate(0, (current, obj) => HashCode.Combine(current, obj));
        }
    }
}
