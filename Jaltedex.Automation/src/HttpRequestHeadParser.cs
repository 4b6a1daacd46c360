using System.Globalization;
using System.Text;

namespace Jaltedex.Automation;

/// <summary>
/// Parses an HTTP/1.1 request head out of an accumulated byte buffer, with no
/// dependency on <c>HttpListener</c>.
/// </summary>
public static class HttpRequestHeadParser
{
    /// <summary>
    /// Attempts to complete a request head from <paramref name="buffer"/>.
    /// <list type="bullet">
    /// <item>Terminator present, ≤ 32768 bytes → a completed
    ///       head and the number of bytes the head occupied.</item>
    /// <item>No terminator, at most 32768 bytes → <c>null</c> (accumulate).</item>
    /// <item>No terminator and more than that → <see cref="HttpParseException.HeadTooLarge"/>.</item>
    /// <item>Malformed → the matching <see cref="HttpParseException"/>.</item>
    /// </list>
    /// Returning <c>null</c> (rather than an "incomplete" enum) gives the caller
    /// one shape: a completed head, with its body yet to come, or a rejection.
    /// </summary>
    public static (HttpRequestHead Head, int BytesConsumed)? Parse(byte[] buffer)
    {
        // The terminator index is the length of the head before the blank line; the head itself
        // never includes the terminator bytes.
        int terminator = buffer.AsSpan().IndexOf(Http.HeaderTerminator);

        if (terminator < 0)
        {
            // Without a terminator the whole buffer counts against the 32768 limit, so a client
            // cannot keep it growing forever.
            if (buffer.Length > Http.MaxHeadBytes) throw HttpParseException.HeadTooLarge();
            return null;
        }

        // A terminator past 32768 bytes still rejects, even when the buffer arrived all at once.
        if (terminator > Http.MaxHeadBytes) throw HttpParseException.HeadTooLarge();

        string head = Encoding.UTF8.GetString(buffer, 0, terminator);
        List<string> lines = new(head.Split("\r\n"));
        if (lines.Count == 0) throw HttpParseException.MalformedRequestLine();

        string requestLine = lines[0];
        lines.RemoveAt(0);

        // RemoveEmptyEntries lets runs of spaces pass, so "GET  /x  HTTP/1.1" still yields three
        // parts.
        string[] parts = requestLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3) throw HttpParseException.MalformedRequestLine();

        string method = parts[0].ToUpperInvariant();
        string target = parts[1];
        string version = parts[2].ToUpperInvariant();
        if (version is not ("HTTP/1.1" or "HTTP/1.0")) throw HttpParseException.UnsupportedVersion(version);

        Dictionary<string, string> headers = new();
        foreach (string headerLine in lines)
        {
            // Blank lines are skipped rather than rejected.
            if (headerLine.Length == 0) continue;
            int colon = headerLine.IndexOf(':');
            if (colon < 0) throw HttpParseException.MalformedHeader(headerLine);
            string name = headerLine[..colon].Trim().ToLowerInvariant();
            string value = headerLine[(colon + 1)..].Trim();
            if (name.Length == 0) throw HttpParseException.MalformedHeader(headerLine);
            // Repeated headers are joined with ", ", so "a: 1" then "a: 2" gives "1, 2"; a
            // repeated content-length then fails the number parse below.
            headers[name] = headers.TryGetValue(name, out string? existing) ? existing + ", " + value : value;
        }

        // Any non-empty transfer-encoding is refused, because bodies are framed only by
        // Content-Length.
        if (headers.TryGetValue("transfer-encoding", out string? transferEncoding) && transferEncoding.Length > 0)
            throw HttpParseException.ChunkedEncodingUnsupported();

        (string pathOnly, IReadOnlyDictionary<string, string> query) = Split(target);
        HttpRequestHead resultHead = new(method, target, pathOnly, query, headers);

        if (headers.TryGetValue("content-length", out string? headerValue))
        {
            if (!long.TryParse(headerValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out long length) || length < 0)
                throw HttpParseException.MalformedHeader("content-length: " + headerValue);
            // The cap is 536870912 bytes (512 MiB); this rejects on the declared size before any
            // body bytes are read.
            if (length > Http.MaxBodyBytes) throw HttpParseException.BodyTooLarge(length);
        }
        else if (method is "POST" or "PUT" or "PATCH")
        {
            throw HttpParseException.LengthRequired();
        }

        // BytesConsumed includes the terminator, so the body starts at exactly this offset in the
        // buffer.
        return (resultHead, terminator + Http.HeaderTerminator.Length);
    }

    /// <summary>Splits a request target into a normalised path and a decoded query string.</summary>
    public static (string Path, IReadOnlyDictionary<string, string> Query) Split(string target)
    {
        string[] halves = target.Split('?', 2);
        // The path is unescaped before trailing slashes are trimmed, so an encoded "%2F" at the
        // end is trimmed as well.
        string pathPart = SafeUnescape(halves[0]);
        // An empty path becomes "/", and "/a//" becomes "/a"; the root "/" is never trimmed away.
        string normalisedPath = pathPart.Length == 0 ? "/" : pathPart;
        while (normalisedPath.Length > 1 && normalisedPath.EndsWith('/')) normalisedPath = normalisedPath[..^1];

        Dictionary<string, string> query = new();
        if (halves.Length == 2)
        {
            foreach (string pair in halves[1].Split('&'))
            {
                if (pair.Length == 0) continue;
                string[] keyValue = pair.Split('=', 2);
                string key = DecodeFormComponent(keyValue[0]);
                string value = keyValue.Length == 2 ? DecodeFormComponent(keyValue[1]) : "";
                // Keys that decode to empty are dropped, and a later duplicate key overwrites an
                // earlier one, so "a=1&a=2" gives a=2.
                if (key.Length > 0) query[key] = value;
            }
        }

        return (normalisedPath, query);
    }

    /// <summary>
    /// '+' is replaced before unescaping, so "%2B" still decodes to a literal '+'.
    /// </summary>
    private static string DecodeFormComponent(string text) => SafeUnescape(text.Replace('+', ' '));

    private static string SafeUnescape(string text)
    {
        try
        {
            return Uri.UnescapeDataString(text);
        }
        catch (UriFormatException)
        {
            // Malformed escapes leave the text as it was instead of failing the request.
            return text;
        }
    }
}
