/*
 * An action filter that lets an action run only for loopback callers. It compares the remote
 * address text with the IPv4 and IPv6 loopback strings and throws UnauthorizedAccessException for
 * anything else; nothing happens after the action runs.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Serilog;
using System;
using System.Linq;

namespace Broker.api.Filters
{
  /// <summary>
  /// Controller helper since the Http does not support a simple attribute for local connection only
  /// </summary>
  public class LocalConnectionOnlyActionFilter : IActionFilter
  {
    public void OnActionExecuted(ActionExecutedContext filterContext)
    {
    }

    /// <summary>
    /// If the caller is not on an approved IP address, the call should be rejected
    /// </summary>
    /// <param name="filterContext"></param>
    /// <exception cref="UnauthorizedAccessException"></exception>
    public void OnActionExecuting(ActionExecutingContext filterContext)
    {
      // Only allow requests from the local host
      string[] allowedIps = { "127.0.0.1", "::1" };

      var callerIp = filterContext.HttpContext.Connection.RemoteIpAddress.ToString();

      // The match is an exact string comparison against this fixed list, which is never empty.
      if (allowedIps.Any() && !allowedIps.Contains(callerIp))
      {
        Log.Information("Rejected connection from {0} - only local connections from {1} are allowed", callerIp, string.Join(",", allowedIps));
        // Throwing, rather than setting a result, leaves the response for this rejection to the
        // app's exception handling.
        throw new UnauthorizedAccessException();
      }
    }
  }
}
