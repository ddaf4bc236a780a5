/*
 * Defines the data for updating a stored file: identifier, new payload, calling-application
 * restriction, deletion time, metadata, destination group, keep-hot time and a deferred-save flag.
 * It is a MediatR request whose response is Unit.
 */
using MediatR;
using System;
using System.Collections.Generic;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.SecureStorage.Events;
using Broker.Domain.Entities;
using CommandScheduler;

namespace Broker.Application.SecureStorage.Commands
{
    public class UpdateFileCommand : IRequest<Unit>
    {
        public string FileIdentifier { get; set; }
        public string Payload { get; set; }
        public string RestrictToCallingApplication { get; set; }
        public DateTime? DeleteAfter { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public string DestinationGroup { get; set; }
        public bool UseDeferredSave { get; set; }
        public DateTime? KeepHotUntil { get; set; }
    }
}
