/*
 * Returns the mediator's status query result as 200 at the controller's root route, with response
 * caching disabled.
 */
using System.Threading.Tasks;
using Broker.api.Controllers.Base;
using Broker.Application.SecureStorage.Queries;
using Broker.Application.Status.Queries;
using Microsoft.AspNetCore.Mvc;

namespace Broker.api.Controllers
{
  [ApiController]
  [Route("[controller]")]
  public class StatusController : ApiControllerBase
  {
    [HttpGet]
    [Route("")]
    [ResponseCache(NoStore = true)]
    public async Task<IActionResult> GetStatus()
    {
      var result = await Mediator.Send(new GetStatusQuery ());

      return Ok(result);
    }
  }
}
