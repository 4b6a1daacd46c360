/*
 * Defines the failure kinds that the request-head parser reports, and the exception that carries
 * one. The exception is built only through its static factories, which fix each kind's message and
 * attach the offending version or header line as Detail, or the declared size as DeclaredLength.
 */
namespace Jaltedex.Automation;

/// <summary>What went wrong while parsing a request head.</summary>
public enum HttpParseErrorKind
{
    HeadTooLarge,
    MalformedRequestLine,
    UnsupportedVersion,
    MalformedHeader,
    ChunkedEncodingUnsupported,
    BodyTooLarge,
    LengthRequired
}

/// <summary>Errors from the HTTP request-head parser.</summary>
public sealed class HttpParseException : Exception
{
    public HttpParseErrorKind Kind { get; }

    /// <summary>Extra context included in <see cref="Exception.Message"/> where relevant.</summary>
    public string? Detail { get; }

    /// <summary>A declared body size that exceeds the limit, or <c>null</c>.</summary>
    public long? DeclaredLength { get; }

    /// <summary>
    /// Private, so every instance comes from a factory below; detail and declaredLength stay null
    /// unless a factory passes them.
    /// </summary>
    private HttpParseException(HttpParseErrorKind kind, string message, string? detail = null, long? declaredLength = null) : base(message)
    {
        Kind = kind;
        Detail = detail;
        DeclaredLength = declaredLength;
    }

    public static HttpParseException HeadTooLarge() =>
        new(HttpParseErrorKind.HeadTooLarge, "Request head too large.");

    public static HttpParseException MalformedRequestLine() =>
        new(HttpParseErrorKind.MalformedRequestLine, "Malformed request line.");

    public static HttpParseException UnsupportedVersion(string version) =>
        new(HttpParseErrorKind.UnsupportedVersion, $"Unsupported HTTP version: {version}.", version);

    /// <summary>
    /// The raw header line goes into Message as well as Detail.
    /// </summary>
    public static HttpParseException MalformedHeader(string line) =>
        new(HttpParseErrorKind.MalformedHeader, $"Malformed header: {line}.", line);

    public static HttpParseException ChunkedEncodingUnsupported() =>
        new(HttpParseErrorKind.ChunkedEncodingUnsupported, "Chunked transfer encoding is not supported.");

    /// <summary>
    /// The named argument skips detail, so only DeclaredLength is set; BodyTooLarge(5000000)
    /// carries 5000000 there and in the message.
    /// </summary>
    public static HttpParseException BodyTooLarge(long declared) =>
        new(HttpParseErrorKind.BodyTooLarge, $"Declared body size {declared} exceeds the limit.", declaredLength: declared);

    public static HttpParseException LengthRequired() =>
        new(HttpParseErrorKind.LengthRequired, "Content-Length is required for this method.");
}
