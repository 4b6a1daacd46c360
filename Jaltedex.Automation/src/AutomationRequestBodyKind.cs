namespace Jaltedex.Automation;

/// <summary>Where a request's body came from: absent, small and held in memory, or large and spooled to a file.</summary>
public enum AutomationRequestBodyKind { Empty, Data, File }
