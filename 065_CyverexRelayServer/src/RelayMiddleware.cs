namespace Cyverex.RelayServer;

public class RelayMiddleware
{
    private readonly ILogger _logger;
    private readonly PendingRequestsCollection<PendingRequest> _pendingRequests = new();
    private static readonly TimeSpan _waitPendingTimeout = TimeSpan.FromSeconds(60);
    private const int DefaultMaxItems = 50;

    public RelayMiddleware(RequestDelegate nextMiddleware, ILogger<RelayMiddleware> logger)
    {
        _logger = logger;
    }

    public async Task Invoke(HttpContext context)
    {
        string disguiseAsBackendIDtoBypassKestrel = context.Request.GetHeader(Headers.BackendID);

        if (!string.IsNullOrEmpty(disguiseAsBackendIDtoBypassKestrel))
        {
            await HandleAgentRequestAsync(disguiseAsBackendIDtoBypassKestrel, context);
        }
        else
        {
            using var request = new PendingRequest();
            try
            {
                _logger.LogInformation("Received new frontend request {id}", request.Id);

                await request.SetRequestAsync(context.Request, context.RequestAborted);
                _pendingRequests.Add(request.Id, request);
                _logger.LogInformation("Request {id} enqueued after {time}", request.Id, DateTime.UtcNow - request.StartTime);

                await request.Task.WaitAsync(context.RequestAborted);
                _logger.LogInformation("Response for {id} received after {time}", request.Id, DateTime.UtcNow - request.StartTime);

                await request.WriteResponseAsync(context.Response, context.RequestAborted);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Timeout waiting for the response to {id}", request.Id);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error processing request");
            }
            _pendingRequests.Remove(request.Id);
        }
    }

    private async Task HandleAgentRequestAsync(string backendId, HttpContext context)
    {
        try
        {
            var requestId = context.Request.GetHeader(Headers.RequestID);

            // A. Request to retrieve the pending requests list
            if (string.IsNullOrEmpty(requestId))
            {
                var strMaxItems = context.Request.GetHeader(Headers.MaxItems);

                var maxItems = !string.IsNullOrEmpty(strMaxItems) && int.TryParse(strMaxItems, out var intMaxItems) ? intMaxItems : DefaultMaxItems;
                _logger.LogInformation("Received new backend list request from {backendId}", backendId);
                await HandleAgentListRequestsAsync(maxItems, context.Response, context.RequestAborted);

                // Return
                return;
            }

            if (!_pendingRequests.TryGetRequest(requestId, out var pendingRequest))
            {
                context.Response.StatusCode = 404; // Not found
                return;
            }

            context.Response.StatusCode = 200;

            // B. Request to retrieve the data of the pending request
            if (HttpMethods.IsPost(context.Request.Method))
            {
                _logger.LogInformation("Received new backend post request from {backendId} for request {requestId}", backendId, requestId);
                await pendingRequest.SetResponseAsync(context.Request, context.RequestAborted);
            }
            else
            {
                _logger.LogInformation("Received new backend get request from {backendId} for request {requestId}", backendId, requestId);
                await pendingRequest.RequestStream.CopyToAsync(context.Response.Body, context.RequestAborted);
                await context.Response.CompleteAsync();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error processing agent request");
        }
    }

    private async Task HandleAgentListRequestsAsync(int maxItems, HttpResponse response, CancellationToken cancellationToken = default)
    {
        using var waitPendingToken = new CancellationTokenSource(_waitPendingTimeout);
        while (!_pendingRequests.NewItemsExist && !waitPendingToken.IsCancellationRequested)
        {
            await Task.Delay(1000, cancellationToken);
        }
        var requests = _pendingRequests.TakeNewIds(maxItems);
        response.StatusCode = 200;
        response.Headers.ContentType = "application/json";
        await System.Text.Json.JsonSerializer.SerializeAsync(response.Body, requests, options: null, cancellationToken);
    }
}
