/*
 * Creates an INimbusClient by passing the given parameters straight to the NimbusClient
 * constructor.
 */
#nullable enable
using Broker.Application.Common.Concrete;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Factories.Params;

namespace Broker.Application.Common.Factories
{
    public static class NimbusClientFactory
    {
        public static INimbusClient Create(NimbusClientParams clientParams)
        {
            return new NimbusClient(clientParams);
        }
    }
}
