using System.Security.Cryptography;
using System.Text;

namespace Jaltedex.Automation;

/// <summary>The loopback and bearer-token guards every request passes before the handler.</summary>
internal static class AutomationAuth
{
    const string LoopbackHost = "127.0.0.1";
    const string BearerPrefix = "Bearer ";

    /// <summary>
    /// The Host must name 127.0.0.1, with or without a port, and no Origin may be sent, so a web
    /// page (which sends Origin) or a rebound DNS name never reaches the API.
    /// </summary>
    public static bool HostHeaderIsAcceptable(HttpRequestHead head)
    {
        if (head.Header("origin") is not null)
            return false;
        var host = head.Header("host");
        return host == LoopbackHost
            || (host is not null && host.StartsWith(LoopbackHost + ":", StringComparison.Ordinal)
                && int.TryParse(host[(LoopbackHost.Length + 1)..], out _));
    }

    /// <summary>The token of <c>Authorization: Bearer &lt;token&gt;</c>, the scheme matched without case; else null.</summary>
    public static string? PresentedToken(HttpRequestHead head)
    {
        var value = head.Header("authorization");
        if (value is null || !value.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        var token = value[BearerPrefix.Length..].Trim();
        return token.Length > 0 ? token : null;
    }

    /// <summary>Compared in constant time, so timing never reveals how much of a guess matched.</summary>
    public static bool TokensMatch(string presented, string expected) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(expected));
}
