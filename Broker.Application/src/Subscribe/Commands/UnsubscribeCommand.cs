/*
 * Removes a subscribed endpoint. The handler checks that subscribers are enabled, then compares
 * the supplied hash with a SHA-256 of the stored subscriber password. It then finds the endpoint
 * by profile identifier, deletes it, and has the base class drop any group left without endpoints.
 * Each failed check throws a plain Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Subscribe.Commands.Base;
using MediatR;
using Serilog;

namespace Broker.Application.Subscribe.Commands;

public class UnsubscribeCommand : IRequest<Unit>
{
    public string?       ProfileIdentifier { get; set; }
    public List<string>? Groups            { get; set; }
    public string?       PasswordHash      { get; set; }
}

public class UnsubscribeCommandHandler : SubscribeBase, IRequestHandler<UnsubscribeCommand, Unit>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ISettingRepository    _settings;

    public UnsubscribeCommandHandler(IApplicationDbContext dbContext, ISettingRepository settings) : base(dbContext)
    {
        _dbContext = dbContext;
        _settings  = settings;
    }

    public async Task<Unit> Handle(UnsubscribeCommand request, CancellationToken cancellationToken)
    {
        Log.Debug("Checking subscribers are enabled");
        // Convert.ToBoolean parses the setting text, so it must read like "true" or "false"; any
        // other text throws a FormatException.
        if (!Convert.ToBoolean(_settings.GetSetting("EnableSubscribers").Value))
        {
            throw new Exception("Not currently accepting unsubscribes");
        }

        Log.Debug("Validating password");
        // The request must carry the hash rather than the password, and the two strings are
        // compared ordinally, so case matters.
        string sha256HashOfPassword = _settings.GetSetting("SubscriberPassword").Value.ComputeSha256Hash();
        if (!request.PasswordHash!.Equals(sha256HashOfPassword))
        {
            throw new Exception("Invalid password");
        }

        Log.Information("Removing subscribed endpoint & its groups > {0} <", request.ProfileIdentifier);
        var endpoint = _dbContext.Endpoints.FirstOrDefault(m => m.ProfileIdentifier.Equals(request.ProfileIdentifier));
        if (endpoint is null)
        {
            throw new Exception("Unknown endpoint");
        }

        _dbContext.Endpoints.Remove(endpoint);
        // The deletion is saved before the cleanup, so the group membership counts are taken after
        // the endpoint is gone.
        await _dbContext.SaveChangesAsync(cancellationToken);
        await RemoveOrphanedGroups(cancellationToken);

        return Unit.Value;
    }
}
