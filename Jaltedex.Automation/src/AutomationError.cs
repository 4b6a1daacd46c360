/*
 * Error replies are an anonymous object serialized with default options, so the keys keep their
 * lowercase names.
 */
using System.Text.Json;

namespace Jaltedex.Automation;

/// <summary>The API's one error shape: <c>{"error":{"code":…,"message":…}}</c>.</summary>
public static class AutomationError
{
    public static HttpResponse Response(int status, string code, string message) =>
        HttpResponse.Json(status, JsonSerializer.SerializeToUtf8Bytes(new { error = new { code, message } }));
}
