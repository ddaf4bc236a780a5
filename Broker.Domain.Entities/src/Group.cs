/*
 * A named group that endpoints join through EndpointGroup rows.
 */
namespace Broker.Domain.Entities
{
    public class Group : BaseEntity
    {
        public string Name { get; set; }
    }
}
