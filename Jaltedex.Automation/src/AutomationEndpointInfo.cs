namespace Jaltedex.Automation;

/// <summary>What the endpoint file tells clients: where the server listens and the token to send.</summary>
public sealed record AutomationEndpointInfo(string BaseUrl, int Port, string Token, int? ProcessId);
