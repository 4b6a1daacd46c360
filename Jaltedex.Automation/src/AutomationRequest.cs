namespace Jaltedex.Automation;

/// <summary>One inbound request: the parsed head and the body read after it.</summary>
public sealed class AutomationRequest
{
    public AutomationRequest(HttpRequestHead head, AutomationRequestBody body)
    {
        Head = head;
        Body = body;
    }

    public HttpRequestHead Head { get; }

    public AutomationRequestBody Body { get; }

    /// <summary>The body's bytes: held ones as they are, a spilled body read back from its file, null when there is none.</summary>
    public byte[]? BodyData() => Body.Kind switch
    {
        AutomationRequestBodyKind.Data => Body.Data,
        AutomationRequestBodyKind.File => File.ReadAllBytes(Body.FilePath!),
        _ => null
    };
}
