/*
 * Join row that links one Endpoint to one Group through their Id values.
 */
namespace Broker.Domain.Entities
{
    public class EndpointGroup : BaseEntity
    {
        public int EndpointId { get; set; }
        public int GroupId { get; set; }

        public virtual Group Group { get; set; }
        public virtual Endpoint Endpoint { get; set; }
    }
}
