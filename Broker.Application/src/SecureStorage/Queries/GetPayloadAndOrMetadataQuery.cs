/*
 * Defines a MediatR request that asks for a stored item by Id on behalf of a calling application,
 * with flags choosing whether the payload, the metadata or both are wanted. It also defines
 * RecalledFileDto, the shape of the answer.
 */
using System;
using System.Collections.Generic;

namespace Broker.Application.SecureStorage.Queries
{
    using MediatR;

    public class GetPayloadAndOrMetadataQuery : IRequest<RecalledFileDto>
    {
        public string Id { get; set; }
        public string CallApplication { get; set; }
        public bool IncludeMetadata { get; set; }
        public bool IncludePayload { get; set; }
        /// <summary>
        /// Decryption is on unless a caller clears it, so a request with only Id set asks for a
        /// decrypted payload.
        /// </summary>
        public bool DecryptPayload { get; set; } = true;
    }

    public class RecalledFileDto
    {
        public string                      Payload              { get; set; }
        public string                      RetrievedFromEndpoint      { get; set; }
        public string                      CallingApplication                   { get; set; }
        /// <summary>
        /// Metadata is nullable, unlike Payload, so callers must allow for it being absent.
        /// </summary>
        public Dictionary<string, string>? Metadata             { get; set; }
        public DateTime                    UploadedAt           { get; set; }
        public DateTime                    LastChangedAt        { get; set; }
        /// <summary>
        /// HotCacheExpiryAt and DeleteAfter are nullable, so an unset value stays null instead of
        /// defaulting to DateTime.MinValue as UploadedAt and LastChangedAt would.
        /// </summary>
        public DateTime?                   HotCacheExpiryAt     { get; set; }
        public DateTime?                   DeleteAfter          { get; set; }
        public int                         Endpoints            { get; set; }
        public string?                     Error                { get; set; }
    }
}
