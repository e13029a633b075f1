/*
 * Gives every entity an identifier that is set once, when the object is built.
 */
namespace RetailERP.Domain.Common
{
    public abstract class EntityBase
    {
        protected EntityBase()
        {
        }

        /// <summary>
        /// A new random Guid is generated for each instance, so no two constructed entities share
        /// an Id; the protected setter lets derived classes replace it.
        /// </summary>
        public Guid Id { get; protected set; } = Guid.NewGuid();
    }
}
