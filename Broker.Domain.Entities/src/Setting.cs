/*
 * A key/value setting that keeps a default value and two flags about applying that default on
 * start.
 */
namespace Broker.Domain.Entities
{
    public class Setting : BaseEntity
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public bool OverrideDefaultOnStart { get; set; }
        public bool EnforceDefaultOnStart { get; set; }
    }
}
