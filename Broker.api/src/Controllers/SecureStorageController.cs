/*
 * Fronts secure storage with get, create, update and delete endpoints that send mediator commands
 * and queries. Every action follows the same sequence: it increments a process-wide count of
 * running requests and throws if the count is above the configured limit. It then sends a command
 * that keeps the local endpoint online, does the real work, and decrements the count in a finally
 * block. Any exception, including the one from the limit check, becomes a 500 whose
 * SecureStoragePostResponse carries the exception message. Get also opens a session before reading
 * and completes it in finally whenever one was created.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Broker.api.Models;
using Broker.Application.BackgroundServices.Commands;
using Broker.Application.SecureStorage.Commands;
using Broker.Application.SecureStorage.Queries;
using Broker.Application.Session.Commands;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Microsoft.Extensions.Configuration;

namespace Broker.api.Controllers
{
  /// <summary>
  /// Secure storage controller - interacts with external systems via comms.Net
  /// </summary>
  [ApiController]
  [Route("[controller]")]
  public class SecureStorageController : Base.ApiControllerBase
  {
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Static so that it is shared across the per-request controller instances; it is only changed
    /// through Interlocked so that concurrent requests do not lose counts.
    /// </summary>
    private static int RunningRequests;
    public SecureStorageController(IConfiguration configuration)
    {
      _configuration = configuration;
    }


    /// <summary>
    /// Retrieves an item from secure storage if it exists, with the option to include metadata or not
    /// </summary>
    /// <param name="id">File identifier</param>
    /// <param name="callApplication">Identifier of the application requesting the system</param>
    /// <param name="includeMetadata">True to include metadata</param>
    /// <param name="includePayload">True to include payload</param>
    /// <returns></returns>
    [ResponseCache(NoStore = true)]
    [HttpGet("{id}")]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(404)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> Get(string id, string callApplication, bool includeMetadata = false, bool includePayload = false)
    {
      // Nullable so that finally can tell whether a session exists; it stays null if the limit
      // check, the online command or the argument check fails first.
      int? sessionId = null;

      try
      {
        // The increment comes before the check, so the current request counts toward the limit;
        // finally always decrements, even when the check throws, so the counter stays balanced.
        Interlocked.Increment(ref RunningRequests);
        EnsureNotOverConcurrentRequests();

        // Ensure we are still set online so we can retrieve files which have been called to us
        await Mediator.Send(new EnsureLocalEndpointIsOnlineCommand());

        // This is checked after the online command, so even a rejected request refreshes the
        // online state; asking for neither part returns 400 and no session is created.
        if (!includeMetadata && !includePayload)
          return BadRequest("Request must include metadata and\\or payload");

        var callingIp = HttpContext.Connection.RemoteIpAddress.ToString();
        // The session records the caller's address and application and is created before the
        // lookup, so requests for unknown ids are recorded too.
        sessionId = await Mediator.Send(new CreateSessionCommand() { CallingApplication = callApplication, IpAddress = callingIp, Id = id });

        var result = await Mediator.Send(new GetPayloadAndOrMetadataQuery() { Id = id, CallApplication = callApplication, IncludeMetadata = includeMetadata, IncludePayload = includePayload });

        // A null query result is reported as 404, and the session is still completed in finally.
        if (result == null)
          return NotFound("Unrecognised File");

        return new JsonResult(result);
      }
      catch (Exception e)
      {
        Log.Error(e, "Error in SecureStorageController/Get For Id {0}", id);
        // All four actions reuse this error shape: Successful is false and Message holds the
        // exception text.
        return StatusCode(500, new SecureStoragePostResponse
        { Successful = false, Message = e.Message });
      }
      finally
      {
        Interlocked.Decrement(ref RunningRequests);

        // Completing the session runs after the response is chosen; if this send throws, that
        // exception leaves the finally block in place of the chosen result.
        if (sessionId.HasValue)
          await Mediator.Send(new CompleteSessionCommand() { Id = (int)sessionId });
      }
    }

    /// <summary>
    /// Stores a new item in secure storage.
    /// </summary>
    [ResponseCache(NoStore = true)]
    [HttpPost]
    [ProducesResponseType(200)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> Post([FromBody] SecureStorageCreateRequest createRequest)
    {
      try
      {
        // This is the same counter-and-limit sequence as in Get, and the finally block below
        // undoes this increment.
        Interlocked.Increment(ref RunningRequests);
        EnsureNotOverConcurrentRequests();

        // Ensure we are still set online so we can receive new files
        await Mediator.Send(new EnsureLocalEndpointIsOnlineCommand());

        Log.Information("Received cold storage request");

        // add the file   

        var command = new CreateFileCommand()
        {
          Payload = createRequest.Payload,
          RestrictToCallingApplication = createRequest.RestrictToCallingApplication,
          DeleteAfter = createRequest.DeleteAfter,
          Metadata = createRequest.Metadata,
          DestinationGroup = createRequest.DestinationGroup,
          UseDeferredSave = createRequest.UseDeferredSave,
          KeepHotUntil = createRequest.KeepHotUntil
        };

        // The response reports the new file identifier, how many cold storage endpoints received
        // it, and whether the save was deferred.
        var fileStoredResponse = await Mediator.Send(command);

        // Zero receiving endpoints is thrown as a failure, even for a deferred save, and the catch
        // turns it into a 500; past this check the Successful flag set below is always true.
        if (fileStoredResponse == null || fileStoredResponse.ReceivingEndpointCount == 0)
          throw new Exception("Unable to store on any cold storage endpoint");

        Log.Information("File identifier {0} sent to {1}x cold storage endpoints", fileStoredResponse.FileIdentifier, fileStoredResponse.ReceivingEndpointCount);

        // Everything is set up to return the file identifier and state that it was a deferred save
        // But we are not trying to return instant write confirmations any more. There is no point
        // as transfer can not necessarily happen in real time and any storage endpoint which returns 
        // an error can be removed from our list automatically.
        return Ok(new SecureStoragePostResponse
        {
          Identifer = fileStoredResponse.FileIdentifier,
          ReceivingEndpointCount = fileStoredResponse.ReceivingEndpointCount,
          Successful = fileStoredResponse.IsDeferredSave || fileStoredResponse.ReceivingEndpointCount > 0,
          IsDeferredSave = fileStoredResponse.IsDeferredSave
        });
      }
      catch (Exception e)
      {
        Log.Error(e, "Error in SecureStorageController/Post");
        return StatusCode(500, new SecureStoragePostResponse
        { Successful = false, Message = e.Message });
      }
      finally
      {
        Interlocked.Decrement(ref RunningRequests);
      }
    }


    /// <summary>
    /// Updates an existing item in secure storage.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="request"></param>
    /// <returns></returns>
    [ResponseCache(NoStore = true)]
    [HttpPut("{id}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> Put(string id, [FromBody] SecureStorageUpdateRequest request)
    {
      try
      {
        Interlocked.Increment(ref RunningRequests);
        EnsureNotOverConcurrentRequests();

        // Ensure we are still set online so we can receive new files
        await Mediator.Send(new EnsureLocalEndpointIsOnlineCommand());

        // The update takes its id from the route plus the same fields as create; the command's
        // result is not inspected.
        var command = new UpdateFileCommand()
        {
          FileIdentifier = id,
          Payload = request.Payload,
          RestrictToCallingApplication = request.RestrictToCallingApplication,
          DeleteAfter = request.DeleteAfter,
          Metadata = request.Metadata,
          DestinationGroup = request.DestinationGroup,
          UseDeferredSave = request.UseDeferredSave,
          KeepHotUntil = request.KeepHotUntil
        };

        await Mediator.Send(command);

        // A deferred save answers 202 and any other save answers 204; only an exception from the
        // command produces an error.
        if (request.UseDeferredSave)
          return Accepted();

        return NoContent();
      }
      catch (Exception e)
      {
        Log.Error(e, "Error in SecureStorageController/Put For Id {0}", id);
        return StatusCode(500, new SecureStoragePostResponse
        { Successful = false, Message = e.Message });
      }
      finally
      {
        Interlocked.Decrement(ref RunningRequests);
      }
    }



    [ResponseCache(NoStore = true)]
    [HttpDelete("{id}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(400)]
    [ProducesResponseType(500)]
    public async Task<IActionResult> Delete(string id, bool useDeferredDelete = false)
    {
      try
      {
        Interlocked.Increment(ref RunningRequests);
        EnsureNotOverConcurrentRequests();

        // Ensure we are still set online
        await Mediator.Send(new EnsureLocalEndpointIsOnlineCommand());

        Log.Information("Request to delete file {0}", id);
        // The result is a nullable count of locations that still hold the file; null or zero means
        // it was removed everywhere.
        var deleteResult = await Mediator.Send(new DeleteFileCommand() { FileIdentifier = id, UseDeferredDelete = useDeferredDelete });

        // Remains in x locations
        if (deleteResult != null && deleteResult > 0)
        {
          // Any remaining location gives a 400 with the count, so a result of 2 reads "The file
          // remains in 2 locations."; this runs before the deferred branch, so a deferred delete
          // with leftovers also gets 400.
          Log.Information("File with id {0} could not be removed from all locations", id);
          return BadRequest("File could not be removed from all cold storage locations. " + $"The file remains in {deleteResult} locations.");
        }

        if (useDeferredDelete)
          return Accepted();

        return NoContent();
      }
      catch (Exception e)
      {
        Log.Error(e, "Error in SecureStorageController/Delete For Id {0}", id);
        return StatusCode(500, new SecureStoragePostResponse
        { Successful = false, Message = e.Message });
      }
      finally
      {
        Interlocked.Decrement(ref RunningRequests);
      }
    }

    /// <summary>
    /// Reads MaxConcurrentRequests from configuration on every call, defaulting to 10, and throws
    /// rather than waiting when the shared count is above it.
    /// </summary>
    private void EnsureNotOverConcurrentRequests()
    {
      // Control the concurrent connections that can be made to this service per broker
      var maxConcurrentRequests = _configuration.GetValue<int>("MaxConcurrentRequests", 10);
      // The count already includes the current request, so with the default of 10 the tenth
      // concurrent request passes and the eleventh throws.
      if (RunningRequests <= maxConcurrentRequests)
        return;

      // RunningRequests is read again here without Interlocked, so the figure logged may differ
      // from the one just checked.
      Log.Warning("Rate limit hit. Only {0} are allowed and {1} are in progress. Try again later.", maxConcurrentRequests, RunningRequests);
      throw new Exception($"Too many concurrent requests. Only {maxConcurrentRequests} are allowed and {RunningRequests} are in progress. Try again later.");

    }

  }
}
