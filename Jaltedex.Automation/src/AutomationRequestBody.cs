namespace Jaltedex.Automation;

/// <summary>A request body: none, bytes held in memory, or a file the wire spilled it to.</summary>
public readonly struct AutomationRequestBody
{
    public AutomationRequestBodyKind Kind { get; }
    public byte[]? Data { get; }
    public string? FilePath { get; }
    /// <summary>The bytes received, which can be fewer than declared when the peer closed early.</summary>
    public long ByteCount { get; }

    public static readonly AutomationRequestBody Empty = new(AutomationRequestBodyKind.Empty, null, null, 0);

    AutomationRequestBody(AutomationRequestBodyKind kind, byte[]? data, string? filePath, long byteCount)
    {
        Kind = kind;
        Data = data;
        FilePath = filePath;
        ByteCount = byteCount;
    }

    public static AutomationRequestBody FromData(byte[] data) => new(AutomationRequestBodyKind.Data, data, null, data.Length);

    public static AutomationRequestBody FromFile(string path, long length) => new(AutomationRequestBodyKind.File, null, path, length);
}
