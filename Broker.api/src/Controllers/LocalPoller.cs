using System.Threading.Tasks;
using Broker.api.Controllers.Base;
using Broker.api.Filters;
using Broker.Application.Session.Queries;
using Microsoft.AspNetCore.Mvc;

namespace Broker.api.Controllers
{
  /// <summary>
  /// Routes used by local services and clients (comms dll) to interact with the API
  /// </summary>
  [ServiceFilter(typeof(LocalConnectionOnlyActionFilter))]
  [ApiController]
  [Route("[controller]")]
  [ApiExplorerSettings(IgnoreApi = true)]
  public class LocalPoller : ApiControllerBase
  {

    [HttpGet]
    [Route("IsSessionOpen")]
    [ResponseCache(NoStore = true)]
    public async Task<bool> IsSessionOpen()
    {
      return await Mediator.Send(new GetIsSessionOpenQuery { });
    }
      

  }
}
