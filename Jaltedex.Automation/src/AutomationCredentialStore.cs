using System.Security.Cryptography;
using System.Text.Json;

namespace Jaltedex.Automation;

/// <summary>
/// The bearer token, kept in a file so it survives restarts, and the endpoint file published while
/// the server runs. Called from the UI and from the accept loop's thread.
/// </summary>
public sealed class AutomationCredentialStore
{
    readonly object _lock = new();
    readonly string _directory;
    string? _token;

    /// <summary>A null directory means %AppData%\Jaltedex\Automation.</summary>
    public AutomationCredentialStore(string? directory)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jaltedex", "Automation");
    }

    public string EndpointPath => Path.Combine(_directory, "endpoint.json");

    string TokenPath => Path.Combine(_directory, "token");

    /// <summary>The saved token; the first call ever creates and saves one.</summary>
    public string Token()
    {
        lock (_lock)
        {
            if (_token is null && File.Exists(TokenPath) && File.ReadAllText(TokenPath).Trim() is { Length: > 0 } saved)
                _token = saved;
            return _token ??= SaveNewToken();
        }
    }

    /// <summary>Replaces the token; the old one stops working at once.</summary>
    public string RotateToken()
    {
        lock (_lock)
            return _token = SaveNewToken();
    }

    public void PublishEndpoint(AutomationEndpointInfo info)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(EndpointPath, JsonSerializer.Serialize(info, AutomationDto.EncodeOptions));
        }
    }

    public void WithdrawEndpoint()
    {
        lock (_lock)
        {
            try
            {
                File.Delete(EndpointPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    string SaveNewToken()
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(_directory);
        File.WriteAllText(TokenPath, token);
        return token;
    }
}
