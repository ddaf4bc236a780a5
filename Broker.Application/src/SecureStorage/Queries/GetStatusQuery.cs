/*
 * Declares a MediatR request answered with a StatusDto. It carries the same fields as the payload
 * recall query: Id and CallApplication, plus the include and decrypt flags.
 */
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Status.Queries;
using Broker.core;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace Broker.Application.SecureStorage.Queries
{
    /// <summary>
    ///     Get the status of the endpoints
    /// </summary>
    public class GetStatusQuery : IRequest<StatusDto>
    {
        public string Id { get; set; }
        public string CallApplication { get; set; }
        public bool IncludeMetadata { get; set; }
        public bool IncludePayload { get; set; }
        /// <summary>
        /// As in the recall query, decryption defaults to true.
        /// </summary>
        public bool DecryptPayload { get; set; } = true;
    }
}
