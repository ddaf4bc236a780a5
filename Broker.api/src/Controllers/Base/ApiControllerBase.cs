/*
 * Gives derived controllers a mediator sender that is resolved from the request's services on
 * first use and then cached for that controller instance.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Broker.api.Controllers.Base
{
  public class ApiControllerBase : ControllerBase
  {
    private ISender _mediator;
    protected ISender Mediator => _mediator ??= HttpContext.RequestServices.GetRequiredService<ISender>();
  }
}
