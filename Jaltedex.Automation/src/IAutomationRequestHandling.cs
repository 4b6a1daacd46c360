namespace Jaltedex.Automation;

/// <summary>
/// Turns a parsed inbound request into a response.
/// </summary>
public interface IAutomationRequestHandling
{
    /// <summary>
    /// Every request yields a response, including failures, which are expressed as status codes.
    /// </summary>
    Task<HttpResponse> RespondAsync(AutomationRequest request);
}
