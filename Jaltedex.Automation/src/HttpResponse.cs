using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jaltedex.Automation;

/// <summary>Where a response body lives.</summary>
public enum HttpBodyKind { Empty, Data, File }

/// <summary>A response body: none, bytes built in memory, or a file already on disk.</summary>
public readonly struct HttpBody
{
    public HttpBodyKind Kind { get; }
    public byte[]? Data { get; }
    public string? FilePath { get; }
    /// <summary>
    /// The file size is fixed when the body is built; it is not read back from disk.
    /// </summary>
    readonly long _fileSize;

    /// <summary>No body at all; e.g. a 204 No Content response.</summary>
    public static readonly HttpBody Empty = new(HttpBodyKind.Empty, null, null, 0);

    HttpBody(HttpBodyKind kind, byte[]? data, string? filePath, long fileSize)
    {
        Kind = kind;
        Data = data;
        FilePath = filePath;
        _fileSize = fileSize;
    }

    /// <summary>A body held in memory.</summary>
    public static HttpBody FromData(byte[] data) => new(HttpBodyKind.Data, data, null, data.Length);

    /// <summary>A body already on disk.</summary>
    public static HttpBody FromFile(string path, long size) => new(HttpBodyKind.File, null, path, size);

    /// <summary>The body length in bytes, used to build the <c>Content-Length</c> header.</summary>
    public long Length => Kind switch
    {
        HttpBodyKind.Empty => 0,
        HttpBodyKind.Data => Data!.Length,
        HttpBodyKind.File => _fileSize,
        _ => 0
    };
}

/// <summary>An outgoing response: a status, headers, and a body.</summary>
public sealed class HttpResponse
{
    public int Status { get; set; }
    public Dictionary<string, string> Headers { get; }
    public HttpBody Body { get; set; }
    /// <summary>
    /// OmitsBody is only stored here; HeadData still advertises the body's full length.
    /// </summary>
    public bool OmitsBody { get; set; }

    public HttpResponse(int status, Dictionary<string, string>? headers = null, HttpBody body = default, bool omitsBody = false)
    {
        Status = status;
        Headers = headers ?? new Dictionary<string, string>();
        Body = body;
        OmitsBody = omitsBody;
    }

    /// <summary>A JSON response with <c>Content-Type: application/json; charset=utf-8</c>.</summary>
    public static HttpResponse Json(int status, byte[] payload) => new(status, new()
    {
        ["Content-Type"] = "application/json; charset=utf-8"
    }, HttpBody.FromData(payload));

    /// <summary>A body-less 204 acknowledgement.</summary>
    public static HttpResponse NoContent() => new(204);

    /// <summary>The head bytes: status line plus headers.</summary>
    public byte[] HeadData()
    {
        // Set after copying, so these override any header of the same name.
        Dictionary<string, string> all = new(
            Headers,
            comparer: StringComparer.Ordinal)
        {
            ["Content-Length"] = Body.Length.ToString(CultureInfo.InvariantCulture),   // Never chunked.
            ["Connection"] = "close",                                                  // One request, then close.
            ["Cache-Control"] = "no-store",
            ["X-Content-Type-Options"] = "nosniff"
        };

        StringBuilder builder = new();
        builder.Append("HTTP/1.1 ").Append(Status).Append(' ').Append(ReasonPhrase(Status)).Append("\r\n");
        // Headers are written in ordinal order so the output is deterministic.
        foreach (string name in all.Keys.OrderBy(k => k, StringComparer.Ordinal))
            builder.Append(name).Append(": ").Append(all[name]).Append("\r\n");
        builder.Append("\r\n");
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    public static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        201 => "Created",
        202 => "Accepted",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        410 => "Gone",
        411 => "Length Required",
        413 => "Content Too Large",
        415 => "Unsupported Media Type",
        422 => "Unprocessable Content",
        429 => "Too Many Requests",
        431 => "Request Header Fields Too Large",
        500 => "Internal Server Error",
        501 => "Not Implemented",
        503 => "Service Unavailable",
        _ => "Status"
    };
}

/// <summary>
/// The automation surface's one date format: <c>yyyy-MM-ddTHH:mm:ssZ</c>, UTC,
/// no fractional seconds, on reads and writes alike.
/// </summary>
internal sealed class Iso8601NoFractionConverter : JsonConverter<DateTime>
{
    const string Format = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>
    /// Values without a zone are read as UTC; the parse is lenient and accepts forms other than
    /// Format.
    /// </summary>
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTime.Parse(reader.GetString()!, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// Kind Unspecified is treated as local time by ToUniversalTime, so such values may be shifted.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
}
