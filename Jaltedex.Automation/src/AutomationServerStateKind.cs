namespace Jaltedex.Automation;

/// <summary>What the automation server is doing.</summary>
public enum AutomationServerStateKind { Stopped, Starting, Running, Failed }
