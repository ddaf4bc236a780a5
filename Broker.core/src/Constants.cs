/*
 * Holds constant values shared across the broker core.
 */
namespace Broker.core
{
    public class Constants
    {
        /// <summary>
        /// The extension is stored without a leading dot.
        /// </summary>
        public static readonly string DefaultFileExtension = "nimbusbroker";
    }
}
