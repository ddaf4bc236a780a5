/*
 * Holds a single shared string constant, the default file extension.
 */
namespace Broker.Application.Common
{
    public static class Constants
    {
        public static readonly string DefaultFileExtension = "nimbusbroker";
    }
}
