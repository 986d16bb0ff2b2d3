/*
 * Polls a live object until it can be read, retrying failed reads at a fixed delay that defaults
 * to one second. The public wait methods all go through WaitAsync, which returns on the first
 * success and returns null or rethrows once the timeout has passed. The path overloads read
 * through the live entity reader. EnsureAvailableAsync is stricter: it returns only when the
 * object has stayed readable without a single failure for longer than the timeout.
 */
using Cyverex.ServiceManager.Backup.Contracts;
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Backup;

public class Awaiter : IAwaiter
{
    private readonly log4net.ILog logger;
    private readonly Provider.Contracts.IRequestService requestService;
    private readonly ILiveEntityReader liveEntityReader;

    public Awaiter(
        Provider.Contracts.IRequestService requestService,
        ILiveEntityReader liveEntityReader,
        log4net.ILog logger)
    {
        this.logger = logger;
        this.requestService = requestService;
        this.liveEntityReader = liveEntityReader;
    }

    /// <summary>
    /// Gives up quietly: once the timeout has passed after a failed retrieval, the result is null
    /// rather than an exception.
    /// </summary>
    public Task<GraphObject> WaitForObjectAsync(
        Func<Task<GraphObject>> retriever,
        TimeSpan timeout,
        TimeSpan? delay = null,
        CancellationToken token = default)
    {
        return WaitAsync(retriever, timeout, delay, false, token);
    }

    public Task<GraphObject> WaitForObjectAsync(
        string objectPath,
        TimeSpan timeout,
        TimeSpan? delay = null,
        CancellationToken token = default)
    {
        logger.Info($"Waiting for the object {objectPath} appearance");

        // Each retry reads the live object afresh by path, so a read that fails because the object
        // does not exist yet is simply retried.
        return WaitForObjectAsync(async () => await liveEntityReader.GetAsync(objectPath), timeout, delay, token);
    }

    public Task<GraphObject> WaitForObjectThrowAsync(
        string objectPath,
        TimeSpan timeout,
        TimeSpan? delay = null,
        CancellationToken token = default)
    {
        logger.Info($"Waiting for the object {objectPath} appearance");
        // Same as the path overload above, except that throwFailure is true, so the exception from
        // the last failed read reaches the caller instead of a null result.
        return WaitAsync(async () => await liveEntityReader.GetAsync(objectPath), timeout, delay, true, token);
    }

    public async Task<GraphObject> EnsureAvailableAsync(
        string objectPath,
        TimeSpan timeout,
        TimeSpan? delay = null,
        CancellationToken token = default)
    {
        // An empty path returns null without any read attempt.
        if (objectPath.IsEmpty())
        {
            return null;
        }

        var waitDelay = delay ?? TimeSpan.FromSeconds(1);
        var waitStart = DateTime.UtcNow;
        // Holds when the current unbroken run of successful reads began. With a 5 s timeout and a
        // 1 s delay, the first success sets it at t0, and the object is returned on the first
        // success after t0+5 s, about the seventh read.
        DateTime? lastSuccessTime = null;
        var idxAttempt = 0;

        while (true)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                var liveObj = await liveEntityReader.GetAsync(objectPath);
                logger.Info($"Live object is retrieved ({idxAttempt}): {liveObj}");

                if (lastSuccessTime == null)
                {
                    lastSuccessTime = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - lastSuccessTime > timeout)
                {
                    // Item is avaliable for a long time. It's exists.
                    logger.Info($"Live object is available ({idxAttempt}): {liveObj}");
                    return liveObj;
                }
            }
            catch (Exception ex)
            {
                logger.Warn($"Live object is not available ({idxAttempt}): {ex.Message}");
                // A single failed read ends the run, so the stability window starts over on the
                // next success.
                lastSuccessTime = null;

                // The overall deadline is checked only after a failure. While reads keep
                // succeeding, the loop runs until the stability window completes.
                if (DateTime.UtcNow - waitStart > timeout)
                {
                    // Life time is over
                    logger.Error($"Live object retrieval timeout is expired. Started: {waitStart}");
                    break;
                }
            }

            // Wait a bit and try again
            await Task.Delay(waitDelay);
            ++idxAttempt;
        }

        // Reached only through the break, after a failed read once the timeout has expired.
        return null;
    }

    private async Task<GraphObject> WaitAsync(
        Func<Task<GraphObject>> retriever,
        TimeSpan timeout,
        TimeSpan? delay,
        bool throwFailure,
        CancellationToken token)
    {
        var waitDelay = delay ?? TimeSpan.FromSeconds(1);
        var waitStart = DateTime.UtcNow;
        var idxAttempt = 0;

        while (true)
        {
            try
            {
                // A success here does not end the wait yet; the object is read a second time
                // below.
                var obj = await retriever.Invoke();
                logger.Info($"Awaited object has been retrieved: {obj}");

                // Try once again after a delay because a caller can modify the object in response
                await Task.Delay(waitDelay);

                // The second read is the result returned. If it throws, control falls into the
                // catch and the loop retries as if nothing had been found.
                obj = await retriever.Invoke();
                logger.Info($"Awaited object has been retrieved on the second attempt: {obj}");
                return obj;
            }
            catch (Exception ex)
            {
                logger.Info($"Awaited object has not been retrieved yet ({idxAttempt}): {ex.Message}");

                // Cancellation is checked only after a failed attempt, so a successful read
                // returns even if the token has been cancelled.
                token.ThrowIfCancellationRequested();

                if (DateTime.UtcNow - waitStart > timeout)
                {
                    logger.Warn("Awaiter timeout is expired.");
                    if (!throwFailure)
                    {
                        // Timeout is expired. Return the default object
                        break;
                    }

                    // Rethrowing with a bare throw keeps the original exception and stack for
                    // WaitForObjectThrowAsync callers.
                    throw;
                }

                // Wait a bit and try again
                await Task.Delay(waitDelay);
            }

            // Only counts attempts for the log messages; it has no effect on when the loop stops.
            ++idxAttempt;
        }

        return null;
    }
}
