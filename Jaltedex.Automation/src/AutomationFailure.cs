namespace Jaltedex.Automation;

/// <summary>Ends a request with the given error response.</summary>
internal sealed class AutomationFailure : Exception
{
    public AutomationFailure(int status, string code, string message) : base(message)
    {
        // The message is used both as the exception text and as the client-facing error message.
        Response = AutomationError.Response(status, code, message);
    }

    public HttpResponse Response { get; }
}
