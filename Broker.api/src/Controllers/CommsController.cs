/*
 * Exposes cloud-facing endpoints that each do little more than log and pass the request to the
 * mediator. The health check answers 204 and forbids caching. Transfer-start validation asks
 * whether a file with the given hash is in flight between the sender and the recipient, and
 * returns that boolean. Subscribe and unsubscribe forward the posted profile identifier, groups
 * and password hash as commands and answer 204. No endpoint does work beyond one mediator call.
 */
using Broker.api.Controllers.Base;
using Broker.api.Models;
using Broker.Application.Session.Queries;
using Broker.Application.Subscribe.Commands;
using MediatR;
using Serilog;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Broker.api.Controllers
{
  /// <summary>
  /// All routes called via third leg validation and available to the cloud, not the local comms dll. They should
  /// perform very quickly as start of transfer against a http source has an inbuilt timeout. 
  /// As such, lengthy responses here need to be handled as queues.
  /// </summary>
  [Route("[controller]")]
  [ApiExplorerSettings(IgnoreApi = true)]
  public class CommsController : ApiControllerBase
  {
    [Route("HealthCheck")]
    [HttpGet]
    [ResponseCache(NoStore = true)]
    public IActionResult HealthCheck()
    {
      return NoContent();
    }

    [Route("ValidateTransferStart")]
    [HttpPost]
    public async Task<bool> ValidateTransferStart(string fileHash, string recipientId, string senderId)
    {
      Log.Information("Responding to Third Leg Validation for > {0} < and file hash > {1} <", recipientId, fileHash);

      var retval = await Mediator.Send(
        new GetIsFileInFlightQuery()
        { FileHash = fileHash, RecipientId = recipientId, SenderId = senderId });

      // A false result is logged as a warning but is still returned as the body with status 200,
      // so the caller reads the rejection from the boolean.
      if (!retval)
        Log.Warning("REJECTING Third Leg Validation as file is not in flight with file hash {0}, recipientId {1} and senderId {2}", fileHash, recipientId, senderId);

      return retval;
    }

    [Route("SubscribeToBroker")]
    [HttpPost]
    public async Task<IActionResult> SubscribeToBroker([FromBody] SubscribeToBrokerRequest model)
    {
      Log.Information("Subscription request from {0}", model.ProfileIdentifier);
      // Only the bound fields are copied into the command, and the response is 204 whatever the
      // command does, unless it throws.
      await Mediator.Send(new SubscribeCommand()
        { ProfileIdentifier = model.ProfileIdentifier, Groups = model.Groups, PasswordHash = model.PasswordHash });

      return NoContent();
    }

    [Route("UnsubscribeFromBroker")]
    [HttpPost]
    public async Task<IActionResult> UnsubscribeFromBroker([FromBody] UnsubscribeFromBrokerRequest model)
    {
      Log.Information("Unsubscribe request from {0}", model.ProfileIdentifier);
      // The groups are not sent on unsubscribe; only the identifier and password hash reach the
      // command.
      await Mediator.Send(new UnsubscribeCommand()
      { ProfileIdentifier = model.ProfileIdentifier, PasswordHash= model.PasswordHash });

      return NoContent();
    }
  }
}
