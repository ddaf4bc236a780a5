/*
 * Builds a profile from the Profile configuration section and the EndpointId setting, then
 * publishes it through the Atlas client. Once publishing succeeds, it stores the current Unix time
 * in the ServiceLastRunPublishProfile setting. A missing or empty legal name throws before
 * anything is published. If publishing throws, the timestamp setting is left unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Broker.Application.Common.Interfaces;
using Broker.Application.Common.Models;
using Broker.core.Interfaces;
using MediatR;
using Microsoft.Extensions.Configuration;

namespace Broker.Application.BackgroundServices.Commands
{
    public class ProfilePublishCommand : IRequest
    {
    }
    
    public class ProfilePublishCommandHandler : IRequestHandler<ProfilePublishCommand>
    {
        private readonly IConfiguration _configuration;
        private readonly IAtlasClient _atlasClient;
        private readonly ISettingRepository _settings;

        public ProfilePublishCommandHandler(IConfiguration configuration, IAtlasClient atlasClient, ISettingRepository settings)
        {
            _configuration = configuration;
            _atlasClient = atlasClient;
            _settings = settings;
        }

        public async Task Handle(ProfilePublishCommand request, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(_configuration.GetValue<string>("Profile:LegalName")))
            {
                throw new Exception("Invalid profile name. Unable to publish profile.");
            }
            
            var name = String.IsNullOrEmpty(_configuration.GetValue<string>("Profile:LegalName")) ? "Unknown" : _configuration.GetValue<string>("Profile:LegalName");
            
            var description = _configuration.GetValue<string>("Profile:Description");
            // A description of "Payroll files" becomes "(nimbusBroker) - Payroll files", and a
            // null or empty one becomes just "(nimbusBroker)".
            description = string.IsNullOrEmpty(description) ? "(nimbusBroker)" : "(nimbusBroker) - " + description;
            
            // ProfileIdentifier comes from the EndpointId setting rather than from configuration,
            // and HideInPublicAddressBook is always true.
            var profile =  new Profile
            {
                ProfileIdentifier = _settings.GetSetting("EndpointId").Value,
                LegalName = name,
                TradingName = _configuration.GetValue<string>("Profile:TradingName"),
                Description = description,
                HideInPublicAddressBook = true,
                MainContactFirstName = _configuration.GetValue<string>("Profile:MainContact:FirstName"),
                MainContactLastName = _configuration.GetValue<string>("Profile:MainContact:LastName"),
                MainContactEmailAddress = _configuration.GetValue<string>("Profile:MainContact:EmailAddress"),
                MainContactMobileNumber = _configuration.GetValue<string>("Profile:MainContact:PhoneNumber")
            };
            // CancellationToken.None is used, so the handler's token cannot cancel the publish.
            await _atlasClient.PublishProfile(profile, CancellationToken.None);
                
            // This is the number of seconds since the Unix epoch as a double, so it can carry a
            // fraction; 1.5 seconds after the epoch is stored as "1.5" under an invariant-style
            // culture. ToString uses the current culture.
            var unixtime = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
            await _settings.UpdateSetting("ServiceLastRunPublishProfile", unixtime.ToString());
        }
    }
}
