/*
 * Contract for reading AtlasDelayedCall records, adding one, and deleting by id.
 */
using Broker.Domain.Entities;
using System.Collections.Generic;

namespace Broker.core.Interfaces
{
    public interface IAtlasDelayedCallRepository
    {
        IEnumerable<AtlasDelayedCall> Get();
        void Add(AtlasDelayedCall atlasDelayedCall);
        void Delete(int atlasDelayedCallId);
    }
}
