/*
 * Declares two operations: an availability check, and joining a network identified by fqdn, which
 * returns a Token.
 */
using Broker.core.Models;

namespace Broker.core.Interfaces
{
    public interface IAltasClient
    {
        bool IsAvaliable();
        Token JoinNetwork(string fqdn);
    }
}
