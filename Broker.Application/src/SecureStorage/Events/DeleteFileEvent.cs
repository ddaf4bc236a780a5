/*
 * MediatR request that carries a file identifier and an update flag, answered with an int.
 */
namespace Broker.Application.SecureStorage.Events {
    using MediatR;

    public class DeleteFileEvent : IRequest<int> {
        public string Identifier { get; set; }
        public bool IsUpdate { get; set; }
    }
}
