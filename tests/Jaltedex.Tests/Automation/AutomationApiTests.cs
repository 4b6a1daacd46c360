/*
 * Runs the automation API end to end over loopback: each test starts an AutomationServer on a
 * system-chosen port with a bearer token, then sends requests and checks status codes and JSON
 * error codes. SendAsync goes through HttpClient. RawAsync writes the request bytes itself, so
 * tests can send headers that HttpClient would normalise or add, such as a lower-case scheme, a
 * Host with a port, or an Origin. Server state lives under the per-test temporary folder, so
 * counts such as projectCount start at zero.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Jaltedex.Automation;
using Jaltedex.Persistence;
using Jaltedex.Services;
using NAudio.Wave;

namespace Jaltedex.Tests.Automation;

/// <summary>
/// The API over loopback HTTP, against a server started with the router built as
/// MainWindow.StartAutomationServer builds it: every store in a temporary folder, no export queue
/// and the renderer's error, since this machine can't render.
/// </summary>
public class AutomationApiTests : IDisposable
{
    /// <summary>
    /// The same text is handed to the router and then expected back verbatim in the health
    /// response.
    /// </summary>
    private const string RendererError = "No Direct3D 11 device is available.";

    private readonly string _dir = Directory.CreateTempSubdirectory("jaltedex-automation-").FullName;
    private readonly AutomationServer _server;
    private readonly HttpClient _http;

    public AutomationApiTests()
    {
        // Passing RendererError here is what makes health report rendererAvailable false and
        // export creation answer render_unavailable.
        var router = new AutomationRouter(
            new ProjectStore(Path.Combine(_dir, "Projects")),
            new TemplateLibrary(new BuiltInTemplateProvider(), new UserTemplateProvider(Path.Combine(_dir, "MyTemplates"))),
            null, RendererError, new OpenProjectRegistry(),
            new LocalAnalyticsRecorder(Path.Combine(_dir, "analytics.jsonl")),
            new FontManager(Path.Combine(_dir, "Fonts")), new CatalogAssetLocator(Path.Combine(_dir, "Catalog")),
            Path.Combine(_dir, "Automation"));
        // The credential store sits in the temporary folder, so the token and endpoint file belong
        // to this test alone.
        _server = new AutomationServer(new AutomationCredentialStore(Path.Combine(_dir, "Credentials")));
        // Port 0: the system picks a free loopback port.
        _server.Start(0, router);
        // State.Port is read only after Start, because port 0 is resolved to a real port when the
        // server starts.
        _http = new HttpClient { BaseAddress = new Uri(AutomationServer.BaseUrl(_server.State.Port)) };
        // Set as a default header, so every HttpClient request carries the token that was current
        // at construction.
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _server.CurrentToken());
    }

    public void Dispose()
    {
        _http.Dispose();
        // The server is stopped before its store folder is deleted.
        _server.Stop();
        Directory.Delete(_dir, true);
    }

    private async Task<(HttpStatusCode Status, JsonElement Json)> SendAsync(string method, string path, HttpContent? content = null)
    {
        // A fresh HttpRequestMessage is built for each call because HttpClient refuses to send the
        // same message twice.
        using var response = await _http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path) { Content = content });
        var text = await response.Content.ReadAsStringAsync();
        // An empty body, such as the 204 from DELETE, yields a default JsonElement with kind
        // Undefined. Clone detaches the element from the JsonDocument so it stays usable after
        // return.
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Posts the body and returns the new project's id. It throws if the response has no id
    /// property.
    /// </summary>
    private async Task<string> CreateProjectAsync(string body = "{}") =>
        (await SendAsync("POST", "/v1/projects", Json(body))).Json.GetProperty("id").GetString()!;

    /// <summary>A request written by hand, read to the server's close.</summary>
    private async Task<string> RawAsync(string head)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _server.State.Port);
        var stream = client.GetStream();
        // "{token}" in the hand-written head is replaced with the current token, so cases can be
        // written before the token is known.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.Replace("{token}", _server.CurrentToken())));
        // Reading to end only completes once the server closes the connection after its response.
        return await new StreamReader(stream).ReadToEndAsync();
    }

    private ByteArrayContent Wav(double seconds)
    {
        var path = Path.Combine(_dir, "tone.wav");
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 1)))
        {
            // A 110 Hz sine at half amplitude, 44100 samples per second; for 2 s that is 88200
            // samples.
            var samples = Enumerable.Range(0, (int)(44100 * seconds)).Select(i => 0.5f * (float)Math.Sin(2 * Math.PI * 110 * i / 44100)).ToArray();
            writer.WriteSamples(samples, 0, samples.Length);
        }
        // The file is read only after the writer's using block has disposed it, so the WAV header
        // is complete.
        return new ByteArrayContent(File.ReadAllBytes(path));
    }

    [Fact]
    public async Task HealthReportsTheApiAndTheMissingRenderer()
    {
        var (status, json) = await SendAsync("GET", "/v1/health");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal(AutomationRouter.ApiVersion, json.GetProperty("apiVersion").GetInt32());
        Assert.False(json.GetProperty("rendererAvailable").GetBoolean());
        Assert.Equal(RendererError, json.GetProperty("rendererError").GetString());
        Assert.Equal(0, json.GetProperty("projectCount").GetInt32());
        // remainingFreeExportsToday is expected to be JSON null, not absent; GetProperty would
        // throw if it were missing.
        Assert.Equal(JsonValueKind.Null, json.GetProperty("remainingFreeExportsToday").ValueKind);
    }

    [Fact]
    public async Task TemplatesListTheBuiltInOnes()
    {
        var (status, json) = await SendAsync("GET", "/v1/templates");

        Assert.Equal(HttpStatusCode.OK, status);
        // The user template folder is empty, so the list must equal the built-in templates in
        // TemplateFactory order.
        Assert.Equal(TemplateFactory.All().Select(t => t.Id), json.EnumerateArray().Select(t => t.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task ProjectIsCreatedListedShownRenamedAndDeleted()
    {
        var templateId = TemplateFactory.All().First(t => t.DesignedFor == Jaltedex.Model.AspectRatio.Portrait9x16).Id;
        var (created, plain) = await SendAsync("POST", "/v1/projects", Json("""{"name":"Plain","aspectRatio":"square1x1"}"""));
        // The $$ raw string keeps single braces literal for JSON; only {{templateId}} is
        // interpolated. No aspectRatio is sent, so the project is expected to take portrait9x16
        // from the template.
        var (createdFromTemplate, templated) = await SendAsync("POST", "/v1/projects", Json($$"""{"templateId":"{{templateId}}"}"""));
        var id = plain.GetProperty("id").GetString();

        Assert.Equal((HttpStatusCode.Created, HttpStatusCode.Created), (created, createdFromTemplate));
        Assert.Equal("square1x1", plain.GetProperty("aspectRatio").GetString());
        Assert.Equal(JsonValueKind.Null, plain.GetProperty("templateId").ValueKind);
        Assert.Equal(templateId, templated.GetProperty("templateId").GetString());
        Assert.Equal("portrait9x16", templated.GetProperty("aspectRatio").GetString());
        Assert.Equal(2, (await SendAsync("GET", "/v1/projects")).Json.GetArrayLength());
        Assert.Equal("Plain", (await SendAsync("GET", $"/v1/projects/{id}")).Json.GetProperty("name").GetString());
        // Without the pause, createdAt and modifiedAt could fall in the same second and the strict
        // comparison below would fail.
        await Task.Delay(1000); // the API's times are whole seconds
        // Surrounding spaces in the name are expected to be trimmed.
        var renamed = (await SendAsync("PATCH", $"/v1/projects/{id}", Json("""{"name":" Renamed "}"""))).Json;
        Assert.Equal("Renamed", renamed.GetProperty("name").GetString());
        Assert.True(renamed.GetProperty("modifiedAt").GetDateTime() > plain.GetProperty("createdAt").GetDateTime());
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync("DELETE", $"/v1/projects/{id}")).Status);
        var (gone, error) = await SendAsync("GET", $"/v1/projects/{id}");
        Assert.Equal(HttpStatusCode.NotFound, gone);
        Assert.Equal("project_not_found", error.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task AudioIsAnalysedAndItsTrimsAndFadesClamped()
    {
        var id = await CreateProjectAsync();
        // Trimming before any audio is loaded is expected to be answered with 409 Conflict.
        var (noAudio, _) = await SendAsync("PATCH", $"/v1/projects/{id}", Json("""{"trimStartSeconds":1}"""));

        var (status, project) = await SendAsync("PUT", $"/v1/projects/{id}/audio?filename=tone.wav", Wav(2));
        var audio = project.GetProperty("audio");
        Assert.Equal(HttpStatusCode.Conflict, noAudio);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(audio.GetProperty("analyzed").GetBoolean());
        Assert.Equal("tone.wav", audio.GetProperty("fileName").GetString());
        // The 2 s tone must report a duration of 2 to two decimal places.
        Assert.Equal(2, project.GetProperty("durationSeconds").GetDouble(), 2);

        // Start is held 0.5 s before the end; an end before the start moves to start + 0.5 s.
        var trimmed = (await SendAsync("PATCH", $"/v1/projects/{id}",
            Json("""{"trimStartSeconds":1.8,"trimEndSeconds":1,"fadeInSeconds":7,"fadeOutSeconds":-1}"""))).Json.GetProperty("audio");
        // Worked case with duration 2: start 1.8 is held to 2 − 0.5 = 1.5. End 1 lies before that,
        // so it becomes 1.5 + 0.5 = 2. Fade-in 7 comes back as 5, and fade-out −1 as 0.
        Assert.Equal(1.5, trimmed.GetProperty("trimStartSeconds").GetDouble(), 2);
        Assert.Equal(2, trimmed.GetProperty("trimEndSeconds").GetDouble(), 2);
        Assert.Equal(5, trimmed.GetProperty("fadeInSeconds").GetDouble());
        Assert.Equal(0, trimmed.GetProperty("fadeOutSeconds").GetDouble());
    }

    [Theory]
    [InlineData("lrc", "[00:01.00]First\n[00:02.50]Second\n")]
    [InlineData("srt", "1\n00:00:01,000 --> 00:00:02,000\nFirst\n\n2\n00:00:02,500 --> 00:00:03,000\nSecond\n")]
    [InlineData("txt", "First\nSecond\n")]
    public async Task LyricsBecomeALyricsLayer(string format, string body)
    {
        var id = await CreateProjectAsync();

        // Each body holds two lines in its format, so each case must produce a layer with
        // lyricLineCount 2.
        var (status, project) = await SendAsync("POST", $"/v1/projects/{id}/lyrics?format={format}", new StringContent(body));

        Assert.Equal(HttpStatusCode.OK, status);
        // Assert.Single with a predicate also fails if more than one lyrics layer appears.
        var layer = Assert.Single(project.GetProperty("layers").EnumerateArray(), l => l.GetProperty("kind").GetString() == "lyrics");
        Assert.Equal(2, layer.GetProperty("lyricLineCount").GetInt32());
    }

    [Fact]
    public async Task LayerOpacityIsClampedAndTextRefusedOnANonTextLayer()
    {
        var id = await CreateProjectAsync();
        var layerId = (await SendAsync("POST", $"/v1/projects/{id}/lyrics?format=txt", new StringContent("Line"))).Json
            .GetProperty("layers").EnumerateArray().Single(l => l.GetProperty("kind").GetString() == "lyrics").GetProperty("id").GetString();

        // The first PATCH sets opacity and hidden together. The second sends text to the same
        // lyrics layer and is expected to be refused.
        var (status, project) = await SendAsync("PATCH", $"/v1/projects/{id}/layers/{layerId}", Json("""{"opacity":1.4,"hidden":true}"""));
        var (refused, error) = await SendAsync("PATCH", $"/v1/projects/{id}/layers/{layerId}", Json("""{"text":"New"}"""));

        Assert.Equal(HttpStatusCode.OK, status);
        var layer = project.GetProperty("layers").EnumerateArray().Single(l => l.GetProperty("id").GetString() == layerId);
        // Opacity 1.4 is clamped to 1.
        Assert.Equal(1, layer.GetProperty("opacity").GetDouble());
        Assert.True(layer.GetProperty("hidden").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, refused);
        Assert.Equal("not_a_text_layer", error.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task ExportsNeedTheRendererAndUnknownOnesAreNotFound()
    {
        var id = await CreateProjectAsync();

        var (status, error) = await SendAsync("POST", $"/v1/projects/{id}/exports", Json("""{"resolution":"720p"}"""));
        // A random id cannot exist in a fresh server, so it must be 404.
        var (unknown, _) = await SendAsync("GET", $"/v1/exports/{Guid.NewGuid()}");

        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Equal("render_unavailable", error.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(HttpStatusCode.NotFound, unknown);
    }

    /// <summary>
    /// Cases in order: no token and a wrong token give 401. Host "localhost" gives 403 even with
    /// the right token, as does a foreign Origin. A Host with a port and a lower-case "bearer"
    /// scheme still pass with 200.
    /// </summary>
    [Theory]
    [InlineData("Host: 127.0.0.1", "401 Unauthorized")]
    [InlineData("Host: 127.0.0.1\r\nAuthorization: Bearer wrong", "401 Unauthorized")]
    [InlineData("Host: localhost\r\nAuthorization: Bearer {token}", "403 Forbidden")]
    [InlineData("Host: 127.0.0.1\r\nOrigin: http://example.com\r\nAuthorization: Bearer {token}", "403 Forbidden")]
    [InlineData("Host: 127.0.0.1:1\r\nAuthorization: bearer {token}", "200 OK")]
    public async Task GuardsCheckHostOriginAndToken(string headers, string statusLine)
    {
        var response = await RawAsync($"GET /v1/health HTTP/1.1\r\n{headers}\r\n\r\n");

        Assert.StartsWith($"HTTP/1.1 {statusLine}\r\n", response);
        // The WWW-Authenticate: Bearer header must appear on exactly the 401 answers and on no
        // others.
        Assert.Equal(statusLine.StartsWith("401"), response.Contains("\r\nWWW-Authenticate: Bearer\r\n"));
    }

    [Fact]
    public async Task HeadAnswersWithTheLengthAndNoBody()
    {
        var response = await RawAsync("HEAD /v1/health HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer {token}\r\n\r\n");

        Assert.StartsWith("HTTP/1.1 200 OK\r\n", response);
        // A HEAD answer must carry the length its GET body would have, not 0, and nothing may
        // follow the blank line ending the headers.
        Assert.DoesNotContain("Content-Length: 0\r\n", response);
        Assert.EndsWith("\r\n\r\n", response);
    }

    /// <summary>
    /// Cases: truncated JSON gives 400, a path outside /v1 and an unknown /v1 path both give 404,
    /// and PUT on the project collection gives 405 with the allowed methods listed.
    /// </summary>
    [Theory]
    [InlineData("POST", "/v1/projects", "{\"name\":", 400, "malformed_json", null)]
    [InlineData("GET", "/elsewhere", null, 404, "not_found", null)]
    [InlineData("GET", "/v1/nothing", null, 404, "not_found", null)]
    [InlineData("PUT", "/v1/projects", "{}", 405, "method_not_allowed", "GET, POST")]
    public async Task BadRequestsAnswerWithTheirErrors(string method, string path, string? body, int status, string code, string? allow)
    {
        using var response = await _http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path) { Content = body is null ? null : Json(body) });
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(code, json.RootElement.GetProperty("error").GetProperty("code").GetString());
        // HttpClient files Allow among the content headers. An empty set maps to null so it
        // compares with the cases that expect no header.
        Assert.Equal(allow, response.Content.Headers.Allow.Count == 0 ? null : string.Join(", ", response.Content.Headers.Allow));
    }

    [Fact]
    public async Task RotatingTheTokenRewritesTheEndpointFileAndStopRemovesIt()
    {
        var oldToken = _server.CurrentToken();
        // The endpoint file is JSON holding the live port and token.
        var published = JsonDocument.Parse(File.ReadAllText(_server.EndpointFilePath)).RootElement;
        Assert.Equal(_server.State.Port, published.GetProperty("port").GetInt32());
        Assert.Equal(oldToken, published.GetProperty("token").GetString());

        _server.RotateToken();

        var rotated = JsonDocument.Parse(File.ReadAllText(_server.EndpointFilePath)).RootElement;
        Assert.NotEqual(oldToken, rotated.GetProperty("token").GetString());
        Assert.Equal(_server.CurrentToken(), rotated.GetProperty("token").GetString());
        // After rotation the old token must be refused at once.
        Assert.StartsWith("HTTP/1.1 401", await RawAsync($"GET /v1/health HTTP/1.1\r\nHost: 127.0.0.1\r\nAuthorization: Bearer {oldToken}\r\n\r\n"));
        // Dispose calls Stop again after this explicit call.
        _server.Stop();
        Assert.False(File.Exists(_server.EndpointFilePath));
    }
}
