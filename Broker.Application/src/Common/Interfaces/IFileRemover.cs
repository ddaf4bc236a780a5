/*
 * Declares removal of a stored file by name and hash across the given profile identifiers.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Broker.Application.Common.Interfaces
{
    public interface IFileRemover
    {
        public Task<List<string>> Remove(string fileName, string filehash, IEnumerable<string> profileIdentifiers, CancellationToken cancellationToken);
    }
}
