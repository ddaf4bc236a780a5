/*
 * Base type for every entity here, supplying the integer Id key.
 */
namespace Broker.Domain.Entities
{
    public class BaseEntity
    {
        public int Id { get; set; }
    }
}
