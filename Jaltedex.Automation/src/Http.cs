using System.Globalization;
using System.Text;

namespace Jaltedex.Automation;

/// <summary>Limits and byte utilities for the loopback HTTP/1.1 server.</summary>
public static class Http
{
    /// <summary>
    /// A head larger than 32 KiB maps to a 431 response.
    /// </summary>
    public const int MaxHeadBytes = 32 * 1024;
    /// <summary>
    /// Declared bodies over 512 MiB are rejected with a 413 response.
    /// </summary>
    public const int MaxBodyBytes = 512 * 1024 * 1024;
    /// <summary>
    /// Bodies above 4 MiB are spooled to a temp file instead of being held in memory.
    /// </summary>
    public const int BodySpillThreshold = 4 * 1024 * 1024;

    public static readonly byte[] HeaderTerminator = Encoding.ASCII.GetBytes("\r\n\r\n");
}

/// <summary>
/// A parsed request line plus headers. Header names are looked up case insensitively.
/// </summary>
public sealed class HttpRequestHead
{
    public HttpRequestHead(string method, string target, string path,
        IReadOnlyDictionary<string, string> query, IReadOnlyDictionary<string, string> headers)
    {
        Method = method;
        Target = target;
        Path = path;
        Query = query;
        Headers = headers;
    }

    public string Method { get; }

    /// <summary>The request target exactly as sent, including the query string.</summary>
    public string Target { get; }

    /// <summary>The path component of the target.</summary>
    public string Path { get; }

    public IReadOnlyDictionary<string, string> Query { get; }

    /// <summary>Header lines keyed by lower-cased field name.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; }

    /// <summary>
    /// Names are lower-cased before lookup to match the lower-cased keys, so "Content-Length" and
    /// "content-length" find the same entry.
    /// </summary>
    public string? Header(string name) =>
        Headers.TryGetValue(name.ToLowerInvariant(), out var value) ? value : null;

    /// <summary>Declared body length; zero when absent or not a number.</summary>
    public long ContentLength => long.TryParse(Header("content-length"), NumberStyles.Integer,
        CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>The non-empty components of <see cref="Path"/>.</summary>
    public IReadOnlyList<string> PathComponents => Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
}
