using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Jaltedex.Automation;

namespace Jaltedex.UI.Automation;

/// <summary>
/// Runs each automation request on the UI thread, because handling one reads and
/// writes the live editor. The listener's connection threads never touch the UI.
/// </summary>
internal sealed class AutomationUiRequestHandler : IAutomationRequestHandling
{
    private readonly DispatcherQueue _dispatcherQueue;
    private readonly IAutomationRequestHandling _inner;

    public AutomationUiRequestHandler(DispatcherQueue dispatcherQueue, IAutomationRequestHandling inner)
    {
        _dispatcherQueue = dispatcherQueue;
        _inner = inner;
    }

    public Task<HttpResponse> RespondAsync(AutomationRequest request)
    {
        // Continuations run asynchronously so that the listener's awaiting code does not resume
        // inline on the UI thread when the result is set.
        var tcs = new TaskCompletionSource<HttpResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

        bool queued = _dispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // Stays on the UI thread after the await, so the inner handler's continuation
                // keeps editor access.
                var response = await _inner.RespondAsync(request).ConfigureAwait(true);
                tcs.SetResult(response);
            }
            catch (Exception ex)
            {
                // Exceptions go to the caller's task rather than escaping into the dispatcher.
                tcs.SetException(ex);
            }
        });

        // TryEnqueue returns false once the queue has shut down, so the callback will never run
        // and the task must be completed here.
        if (!queued)
        {
            // The UI pump is gone (app closing); report it rather than hang.
            tcs.SetResult(AutomationError.Response(
                503, "server_shutting_down", "Jaltedex is closing; the local API is no longer accepting requests."));
        }

        return tcs.Task;
    }
}
