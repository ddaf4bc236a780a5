/*
 * Registers or updates a subscribing endpoint and its group memberships. Handle first runs three
 * gates in order, each throwing a plain Exception: the EnableSubscribers setting, an Atlas profile
 * lookup, and a match between the caller's hash and ComputeSha256Hash of the stored
 * SubscriberPassword. It then finds or creates the Endpoint row, links it to each named group
 * (creating missing groups), and deletes links to groups the request no longer names. It ends with
 * SubscribeBase.RemoveOrphanedGroups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Extensions;
using Broker.Application.Common.Interfaces;
using Broker.Application.Subscribe.Commands.Base;
using Broker.core.Interfaces;
using Broker.Domain.Entities;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Broker.Application.Subscribe.Commands;

/// <summary>
/// Every property is nullable, but the handler requires ProfileIdentifier, Groups and PasswordHash.
/// A request without Groups or PasswordHash gets past the earlier checks and then fails with a
/// NullReferenceException.
/// </summary>
public class SubscribeCommand : IRequest<Unit>
{
    public string? ProfileIdentifier { get; set; }

    public List<string>? Groups { get; set; }

    public string? PasswordHash { get; set; }
}

public class SubscribeCommandHandler : SubscribeBase, IRequestHandler<SubscribeCommand, Unit>
{
    private readonly IApplicationDbContext _dbContext;
    private readonly ISettingRepository    _settings;
    private readonly IAtlasClient          _atlasClient;

    public SubscribeCommandHandler(IApplicationDbContext dbContext, ISettingRepository settings, IAtlasClient atlasClient)
        : base(dbContext)
    {
        _dbContext   = dbContext;
        _settings    = settings;
        _atlasClient = atlasClient;
    }

    public async Task<Unit> Handle(SubscribeCommand request, CancellationToken cancellationToken)
    {
        Log.Debug("Checking subscribers are enabled");
        // Convert.ToBoolean accepts "true" or "false" in any case and turns null into false. Any
        // other text throws FormatException, so an unreadable setting also refuses the request.
        if (!Convert.ToBoolean(_settings.GetSetting("EnableSubscribers").Value))
        {
            throw new Exception("Not currently accepting new subscribers");
        }

        Log.Debug("Checking profile identifier with Atlas");
        // The call is given CancellationToken.None, so cancelling the request does not stop the
        // profile lookup.
        if (await _atlasClient.RetrieveProfile(request.ProfileIdentifier!, CancellationToken.None) is null)
        {
            throw new Exception("Unknown profile");
        }

        Log.Debug("Validating password");
        string sha256HashOfPassword = _settings.GetSetting("SubscriberPassword").Value.ComputeSha256Hash();
        // string.Equals is ordinal and case-sensitive, so the caller's hash must use the same
        // letter case as the ComputeSha256Hash output.
        if (!request.PasswordHash!.Equals(sha256HashOfPassword))
        {
            throw new Exception("Invalid password");
        }

        Log.Information("Adding subscribed endpoint & its groups");
        var endpoint = _dbContext.Endpoints.FirstOrDefault(m => m.ProfileIdentifier.Equals(request.ProfileIdentifier));
        if (endpoint is null)
        {
            endpoint = new Endpoint { ProfileIdentifier = request.ProfileIdentifier, SubscribedAtUtc = DateTime.UtcNow, IsOnline = true };
            _dbContext.Endpoints.Add(endpoint);
            // The save happens here so that the endpoint row and its Id exist before any
            // EndpointGroup row below refers to endpoint.Id.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // An empty list takes the else branch and drops every membership. A list holding only
        // empty names, such as [""], comes in here instead. The loop empties that list, so the
        // removal query then matches every link and the result is the same.
        if (request.Groups!.Any())
        {
            Log.Debug("Adding endpoint to groups");
            // The loop walks a copy because it removes entries from request.Groups. Removing from
            // the list being enumerated would throw InvalidOperationException.
            foreach (string groupName in request.Groups!.ToList())
            {
                if (string.IsNullOrEmpty(groupName))
                {
                    // Empty names are taken out of request.Groups because that list later serves
                    // as the set of groups to keep.
                    request.Groups.Remove(groupName);
                    continue;
                }

                var group = _dbContext.Groups.FirstOrDefault(m => m.Name.Equals(groupName));
                if (group is null)
                {
                    group = new Group { Name = groupName };
                    _dbContext.Groups.Add(group);
                    // Saving now gives the new group its Id before the link check and insert
                    // below.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }

                // This check keeps at most one link per endpoint and group. A name repeated in the
                // request finds the existing link and adds nothing.
                if (!_dbContext.EndpointGroups.Any(m => m.GroupId.Equals(group.Id) && m.EndpointId.Equals(endpoint.Id)))
                {
                    var endpointGroup = new EndpointGroup { EndpointId = endpoint.Id, GroupId = group.Id };
                    _dbContext.EndpointGroups.Add(endpointGroup);
                    await _dbContext.SaveChangesAsync(cancellationToken);
                }
            }

            Log.Debug("Removing endpoint from groups that it no longer wants to be part of");
            // For example, with the endpoint in alpha and beta and a request of [alpha], only the
            // beta link matches and is deleted. Group.Name is read through the navigation inside
            // the query.
            foreach (var notFoundEndpointGroup in _dbContext.EndpointGroups.Where(m => m.EndpointId.Equals(endpoint.Id) && !request.Groups.Contains(m.Group.Name)).ToList())
            {
                _dbContext.EndpointGroups.Remove(notFoundEndpointGroup);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        else
        {
            foreach (var endpointGroup in _dbContext.EndpointGroups.Where(m => m.EndpointId.Equals(endpoint.Id)).ToList())
            {
                _dbContext.EndpointGroups.Remove(endpointGroup);
            }

            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // This runs on both branches, after memberships have been saved.
        await RemoveOrphanedGroups(cancellationToken);

        return Unit.Value;
    }
}
