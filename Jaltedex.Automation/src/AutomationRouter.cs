/*
 * Serves a versioned HTTP automation API over stored projects, templates and the export queue.
 * RespondAsync treats HEAD as GET; RouteAsync matches the segments after v1 and the method to one
 * endpoint, and its catch blocks turn thrown failures into JSON errors. Most endpoints that change
 * a project load it through LoadProjectForWritingAsync, which refuses projects open in an editor,
 * then save it and answer with its DTO. Uploads are staged in temp files, checked by decoding, and
 * copied into a per-project media folder; audio analyses are cached by that copied path for later
 * exports and DTOs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Jaltedex.Core.Audio;
using Jaltedex.Core.Export;
using Jaltedex.Core.Rendering;
using Jaltedex.Model;
using Jaltedex.Persistence;
using Jaltedex.Services;

namespace Jaltedex.Automation;

/// <summary>
/// The v1 automation surface. Everything here drives exactly the APIs the UI drives
/// (ProjectStore, TemplateLibrary.Apply, ExportCoordinator, LrcSrtImporter, analysis) and never
/// touches view state.
/// </summary>
public sealed class AutomationRouter : IAutomationRequestHandling
{
    /// <summary>Bumped on incompatible wire changes; also reported by health.</summary>
    public const int ApiVersion = 1;

    /// <summary>
    /// Compared against the upload name's extension, lowercased and without its dot, so "Song.MP3"
    /// passes as "mp3"; a name with no extension yields "" and is rejected.
    /// </summary>
    private static readonly string[] SupportedAudioExtensions = ["mp3", "wav", "wave", "m4a", "aac", "flac"];

    private readonly ProjectStore _projectStore;
    private readonly TemplateLibrary _templates;
    /// <summary>
    /// Null when no renderer is available; Health reports availability from this, and FindJob and
    /// ListExports then see no jobs at all.
    /// </summary>
    private readonly ExportQueue? _exportQueue;
    /// <summary>
    /// Passed through unchanged to the health response and to ExportCoordinator.Submit.
    /// </summary>
    private readonly string? _renderEngineError;
    private readonly OpenProjectRegistry _openProjects;
    private readonly IAnalyticsRecording _analytics;
    private readonly FontManager _fonts;
    private readonly CatalogAssetLocator _catalog;

    /// <summary>
    /// Per-process automation state: the media copied in for automated projects and the
    /// automation export output folder.
    /// </summary>
    private readonly string _automationRoot;

    /// <summary>
    /// Audio analyses keyed by the full path of the copied media file. SetAudioAsync and
    /// ResolveAnalysisAsync fill it and DtoForProjectAsync reads it for the Analyzed flag; entries
    /// are only added or replaced here, so a new router reports Analyzed false until audio is
    /// uploaded again or an export analyzes it.
    /// </summary>
    private readonly Dictionary<string, AudioAnalysis> _analysisByPath = [];

    public AutomationRouter(
        ProjectStore projectStore,
        TemplateLibrary templates,
        ExportQueue? exportQueue,
        string? renderEngineError,
        OpenProjectRegistry openProjects,
        IAnalyticsRecording analytics,
        FontManager fonts,
        CatalogAssetLocator catalog,
        string? automationRoot = null)
    {
        _projectStore = projectStore;
        _templates = templates;
        _exportQueue = exportQueue;
        _renderEngineError = renderEngineError;
        _openProjects = openProjects;
        _analytics = analytics;
        _fonts = fonts;
        _catalog = catalog;
        // Without an explicit root, state lives under the roaming application-data folder in
        // Jaltedex\Automation; the Media and Exports subfolders are created on demand.
        _automationRoot = automationRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jaltedex", "Automation");
    }

    // -- dispatch --

    public async Task<HttpResponse> RespondAsync(AutomationRequest request)
    {
        var head = request.Head;
        // HEAD is GET without a body -- the server strips the body when writing (OmitsBody), so a
        // HEAD on a downloadable file states the exact length a GET would send.
        var isHead = head.Method == "HEAD";
        var method = isHead ? "GET" : head.Method;
        var response = await RouteAsync(method, request);
        if (isHead)
        {
            response.OmitsBody = true;
        }

        return response;
    }

    private async Task<HttpResponse> RouteAsync(string method, AutomationRequest request)
    {
        var components = request.Head.PathComponents;
        // Every path must begin with the v1 segment; "/" or "/v2/health" gets this 404 before any
        // routing.
        if (components.Count == 0 || components[0] != "v1")
        {
            return AutomationError.Response(404, "not_found", "Unknown path. Every endpoint lives under /v1 -- try GET /v1/health.");
        }

        // The remaining segments are matched as a list pattern, so their count and literal values
        // pick the endpoint; "/v1/projects/{id}/layers/{lid}" has four segments and reaches only
        // the last case.
        var rest = components.Skip(1).ToArray();
        // Handlers and the identifier parsing in each case throw instead of returning errors; the
        // catch blocks below turn those throws into responses.
        try
        {
            switch (rest)
            {
                // A guarded case whose method test fails falls through to the final NotFound, so
                // POST /v1/health or POST /v1/exports answers 404, while the unguarded cases
                // answer 405 with an Allow header.
                case ["health"] when method == "GET":
                    return Health();
                case ["templates"] when method == "GET":
                    return Templates();
                case ["projects"]:
                    return method switch
                    {
                        "GET" => ListProjects(),
                        "POST" => await CreateProjectAsync(request),
                        _ => MethodNotAllowed("GET, POST"),
                    };
                case ["exports"] when method == "GET":
                    return ListExports(request);
                case ["projects", var pid]:
                {
                    // The identifier is parsed before the method is checked, so a malformed UUID
                    // gets 400 even with an unsupported method.
                    var id = Uuid(pid, "project");
                    return method switch
                    {
                        "GET" => await ShowProjectAsync(id),
                        "PATCH" => await UpdateProjectAsync(id, request),
                        "DELETE" => await DeleteProjectAsync(id),
                        _ => MethodNotAllowed("GET, PATCH, DELETE"),
                    };
                }
                case ["exports", var eid]:
                {
                    var id = Uuid(eid, "export");
                    return method switch
                    {
                        "GET" => ShowExport(id),
                        "DELETE" => CancelExport(id),
                        _ => MethodNotAllowed("GET, DELETE"),
                    };
                }
                case ["projects", var pid, var resource]:
                {
                    var id = Uuid(pid, "project");
                    // An unknown resource segment answers 404 whatever the method.
                    return resource switch
                    {
                        "audio" => method == "PUT" ? await SetAudioAsync(id, request) : MethodNotAllowed("PUT"),
                        "artwork" => method == "PUT" ? await SetArtworkAsync(id, request) : MethodNotAllowed("PUT"),
                        "lyrics" => method == "POST" ? await SetLyricsAsync(id, request) : MethodNotAllowed("POST"),
                        "exports" => method == "POST" ? await CreateExportAsync(id, request) : MethodNotAllowed("POST"),
                        _ => NotFound(),
                    };
                }
                case ["exports", var eid, "file"]:
                {
                    var id = Uuid(eid, "export");
                    return method == "GET" ? DownloadExport(id) : MethodNotAllowed("GET");
                }
                case ["projects", var pid, "layers", var lid]:
                {
                    var id = Uuid(pid, "project");
                    var layerId = Uuid(lid, "layer");
                    return method == "PATCH" ? await UpdateLayerAsync(id, layerId, request) : MethodNotAllowed("PATCH");
                }
            }

            return NotFound();
        }
        catch (AutomationFailure failure)
        {
            // Endpoint failures already carry their own status and error body.
            return failure.Response;
        }
        catch (ExportDenialException denial)
        {
            // Denials raised while submitting an export surface as 409 with the denial's own code
            // and message.
            return AutomationError.Response(409, denial.Code, denial.Message);
        }
        catch (Exception ex)
        {
            // Any other exception becomes a 500 whose error text is the exception's message.
            return AutomationError.Response(500, "internal_error", ex.Message);
        }
    }

    // -- endpoints --

    private HttpResponse Health()
    {
        // Falls back to "0" when the entry assembly or its version can't be read.
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0";
        var body = new HealthDto
        {
            Status = "ok",
            App = "Jaltedex",
            Version = version,
            // Build number isn't published yet -- version doubles as the best stable identity.
            Build = version,
            ApiVersion = ApiVersion,
            Plan = "free",
            RendererAvailable = _exportQueue is not null,
            RendererError = _renderEngineError,
            ProjectCount = _projectStore.ListProjects().Count(),
            // Exports are unlimited and watermark-free now; null stays in the contract.
            RemainingFreeExportsToday = null,
            MaxResolution = AutomationWireStrings.From(ExportResolution.P2160),
            AddsWatermark = false,
            PendingExports = _exportQueue?.PendingCount ?? 0,
            OpenInEditor = _openProjects.OpenIds()
                .Select(id => id.ToString())
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList(),
        };
        return Json(200, body);
    }

    private HttpResponse Templates()
    {
        var body = _templates.Templates()
            .Select(template => new TemplateDto
            {
                Id = template.Id,
                Name = template.Name,
                Category = AutomationWireStrings.From(template.Category),
                Premium = false,
                DesignedFor = AutomationWireStrings.From(template.DesignedFor),
            })
            .ToList();
        return Json(200, body);
    }

    private HttpResponse ListProjects()
    {
        // Newest-modified first, so the order shifts as projects are saved.
        var body = _projectStore.ListProjects()
            .OrderByDescending(m => m.ModifiedAt)
            .Select(m => new ProjectSummaryDto
            {
                Id = m.Id.ToString(),
                Name = m.Name,
                AspectRatio = AutomationWireStrings.From(m.AspectRatio),
                DurationSeconds = m.Duration,
                ModifiedAt = m.ModifiedAt,
                HasAudio = m.HasAudio,
                OpenInEditor = _openProjects.IsOpen(m.Id),
            })
            .ToList();
        return Json(200, body);
    }

    private async Task<HttpResponse> CreateProjectAsync(AutomationRequest request)
    {
        // An empty body is allowed and becomes a default request: default name, default aspect
        // ratio, no template.
        var body = Decode<CreateProjectRequest>(request, allowingEmpty: true);
        // Parsed before the project is built, so an unknown ratio fails with 400 and nothing is
        // saved.
        var aspectRatio = AspectRatioFrom(body.AspectRatio);
        var name = NullIfEmpty(body.Name?.Trim()) ?? DefaultProjectName();

        // With no ratio in the body, GetValueOrDefault gives the AspectRatio enum's default value;
        // the template branch below may replace it.
        var project = new Project { Name = name, AspectRatio = aspectRatio.GetValueOrDefault() };
        VideoTemplate? template = null;
        if (body.TemplateId is { } templateId)
        {
            // An unknown template id throws 404 here, before anything is saved.
            template = TemplateWithId(templateId);
            _templates.Apply(template, project);
            // Apply keeps the project's own ratio, so it is set afterwards: a ratio named in the body
            // wins, otherwise the project takes the ratio the template is designed for.
            project.AspectRatio = aspectRatio ?? template.DesignedFor;
        }

        await SaveAsync(project);
        // Records the template id, or null when the project was created without one.
        _analytics.Record(new AnalyticsEvent.ProjectCreated(template?.Id));
        var dto = await DtoForProjectAsync(project);
        return HttpResponse.Json(201, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(dto, AutomationDto.EncodeOptions));
    }

    private async Task<HttpResponse> ShowProjectAsync(Guid id)
    {
        var project = await LoadProjectAsync(id);
        return Json(200, await DtoForProjectAsync(project));
    }

    private async Task<HttpResponse> UpdateProjectAsync(Guid id, AutomationRequest request)
    {
        // Loading comes before decoding, so a missing project answers 404 and one open in an
        // editor answers 409 even when the body is empty or malformed.
        var project = await LoadProjectForWritingAsync(id);
        // Unlike creation, an empty body is rejected with 400.
        var body = Decode<UpdateProjectRequest>(request);

        // A name that trims to empty counts as absent, so "  " leaves the name unchanged.
        if (NullIfEmpty(body.Name?.Trim()) is { } name)
        {
            project.Name = name;
        }

        if (body.TemplateId is { } templateId)
        {
            // Unlike creation, the ratio is not switched to the template's DesignedFor; it changes
            // only when the body names one, applied in the next step so it wins over the template.
            _templates.Apply(TemplateWithId(templateId), project);
        }

        if (AspectRatioFrom(body.AspectRatio) is { } aspectRatio)
        {
            project.AspectRatio = aspectRatio;
        }

        // Clamped with a 0.5 s minimum window -- an odd number is clamped, never rejected.
        if ((body.TrimStartSeconds is not null || body.TrimEndSeconds is not null) && project.Audio is var audio)
        {
            if (audio is null)
            {
                throw new AutomationFailure(409, "no_audio", "Upload audio before setting a trim.");
            }

            const double minimumSelectionSeconds = 0.5;
            // The start is capped so at least 0.5 s of source remains after it, then floored at 0.
            // With a 10 s source, TrimStartSeconds 12 gives min(12, 9.5) = 9.5.
            var trimStart = Math.Max(0, Math.Min(body.TrimStartSeconds ?? audio.TrimStart, audio.SourceDuration - minimumSelectionSeconds));
            // The end is capped at the source length and floored at start + 0.5. A requested end
            // of 3 with a start of 5 gives 5.5; an omitted field keeps its stored value and is
            // still re-clamped against the other.
            var trimEnd = Math.Max(trimStart + minimumSelectionSeconds, Math.Min(body.TrimEndSeconds ?? audio.TrimEnd, audio.SourceDuration));
            audio.TrimStart = trimStart;
            audio.TrimEnd = trimEnd;
        }

        // Fades are capped at 5 s each.
        if ((body.FadeInSeconds is not null || body.FadeOutSeconds is not null) && project.Audio is var fadeAudio)
        {
            if (fadeAudio is null)
            {
                throw new AutomationFailure(409, "no_audio", "Upload audio before setting fades.");
            }

            // Each fade is clamped to 0..5 s on its own: 7 becomes 5, -1 becomes 0, and an omitted
            // fade keeps its stored value.
            fadeAudio.FadeIn = Math.Min(Math.Max(0, body.FadeInSeconds ?? fadeAudio.FadeIn), 5);
            fadeAudio.FadeOut = Math.Min(Math.Max(0, body.FadeOutSeconds ?? fadeAudio.FadeOut), 5);
        }

        // The no-audio checks above throw before this save, so a rejected request persists none of
        // the body's earlier changes such as the name or template.
        await SaveAsync(project);
        return Json(200, await DtoForProjectAsync(project));
    }

    private async Task<HttpResponse> DeleteProjectAsync(Guid id)
    {
        // Loaded only for its checks: 404 for a missing project and 409 while it is open in an
        // editor, both before anything is deleted.
        await LoadProjectForWritingAsync(id);
        _projectStore.Delete(_projectStore.BundlePath(id));
        // Removes the copied audio and artwork under the automation root; this project's export
        // files stay in the Exports folder and its jobs stay in the queue.
        TryDeleteMediaDirectory(id);
        return HttpResponse.NoContent();
    }

    /// <summary>
    /// Stages the uploaded bytes in a temp file, probes duration from that file while still
    /// staged, then copies it under its real name into the project's media directory, so it
    /// survives the staging file being cleaned up.
    /// </summary>
    private async Task<HttpResponse> SetAudioAsync(Guid id, AutomationRequest request)
    {
        var project = await LoadProjectForWritingAsync(id);
        // Without ?filename= or a Content-Disposition name, the upload is taken to be "audio.mp3".
        var name = UploadFileName(request, "audio.mp3");
        var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        // The extension is checked before the body, so a wrong format answers 415 even for an
        // empty upload.
        if (!SupportedAudioExtensions.Contains(ext))
        {
            throw new AutomationFailure(
                415,
                "unsupported_audio_format",
                $"'{(ext.Length == 0 ? name : ext)}' is not supported. Send one of: {string.Join(", ", SupportedAudioExtensions.OrderBy(e => e, StringComparer.Ordinal))}. Set the name with ?filename=.");
        }

        if (request.Body.ByteCount <= 0)
        {
            throw new AutomationFailure(400, "empty_body", "PUT the audio file's bytes as the request body.");
        }

        // The probe reads this staged copy; the finally block deletes it on every path, including
        // the failures below.
        var staged = await StageUploadAsync(request, name);
        try
        {
            double durationSeconds;
            try
            {
                using var probe = new AudioFileDecoder(staged);
                await probe.OpenAsync();
                durationSeconds = probe.DurationSeconds;
            }
            catch (Exception ex)
            {
                // Any decoder failure, whatever its type, becomes 422 unreadable_audio carrying
                // the decoder's message.
                throw new AutomationFailure(422, "unreadable_audio", ex.Message);
            }

            var mediaDirectory = MediaDirectory(id);
            var destination = MediaDestination(mediaDirectory, name);
            // The destination is just the name inside the project's media folder, so a later
            // upload with the same name overwrites this copy.
            await Task.Run(() => File.Copy(staged, destination, overwrite: true));

            // A new upload resets the trim to the whole source and both fades to zero; earlier
            // settings are not carried over.
            project.Audio = new AudioTrackRef
            {
                Media = new MediaReference { FileName = name, WindowsFilePath = destination },
                SourceDuration = durationSeconds,
                TrimStart = 0,
                TrimEnd = durationSeconds,
                FadeIn = 0,
                FadeOut = 0,
            };

            AudioAnalysis analysis;
            try
            {
                // Analysis decodes the copied file, and its result is cached under that same path.
                analysis = await AnalyzeAsync(destination);
            }
            catch (Exception ex)
            {
                throw new AutomationFailure(422, "analysis_failed", ex.Message);
            }

            // The project is saved only after analysis succeeds, so a 422 above leaves the stored
            // project on its previous audio while the copied file stays in the media folder.
            _analysisByPath[destination] = analysis;
            await SaveAsync(project);
            // The duration is truncated for the event: 183.7 s is recorded as 183.
            _analytics.Record(new AnalyticsEvent.AudioImported((int)durationSeconds, ext));
            return Json(200, await DtoForProjectAsync(project));
        }
        finally
        {
            TryDeleteFile(staged);
        }
    }

    private async Task<HttpResponse> SetArtworkAsync(Guid id, AutomationRequest request)
    {
        var project = await LoadProjectForWritingAsync(id);
        // Here the body is checked before the name, unlike audio; without a name the upload is
        // taken as "artwork.png".
        if (request.Body.ByteCount <= 0)
        {
            throw new AutomationFailure(400, "empty_body", "PUT the image file's bytes as the request body.");
        }

        var name = UploadFileName(request, "artwork.png");
        var staged = await StageUploadAsync(request, name);
        try
        {
            // An unreadable image must fail here, not later at render time.
            (int Width, int Height, byte[] Pixels)? decoded;
            try
            {
                // The decoded pixels are discarded; decoding only proves the bytes are an image,
                // and it runs on the thread pool because DecodeImageFile is synchronous.
                decoded = await Task.Run(() => DecodeImageFile(staged));
            }
            catch (Exception ex)
            {
                throw new AutomationFailure(422, "unreadable_image", ex.Message);
            }

            if (decoded is null)
            {
                throw new AutomationFailure(422, "unreadable_image", "The bytes could not be read as an image.");
            }

            var mediaDirectory = MediaDirectory(id);
            var destination = MediaDestination(mediaDirectory, name);
            await Task.Run(() => File.Copy(staged, destination, overwrite: true));

            var reference = new MediaReference { FileName = name, WindowsFilePath = destination };
            // Artwork rule: an existing artwork layer is rebound; a new one goes to the bottom.
            var existingArtwork = project.Layers.FindIndex(l => l.Content is ImageContent { IsArtwork: true });
            if (existingArtwork >= 0 && project.Layers[existingArtwork].Content is ImageContent artworkContent)
            {
                artworkContent.Media = reference;
            }
            else
            {
                if (project.Layers.Count >= Project.MaxLayers)
                {
                    throw new AutomationFailure(409, "layer_limit_reached", "A project can hold up to 50 layers.");
                }

                var content = new ImageContent { Media = reference, FitMode = MediaFitMode.FillCanvas, IsArtwork = true };
                content.Adjustments.Dim = 0.25f; // readable captions over a bright cover
                var layer = new Layer
                {
                    Name = Path.GetFileNameWithoutExtension(name),
                    Content = content,
                    Transform = LayerTransform.FullCanvas(),
                };
                project.Layers.Insert(0, layer);
            }

            await SaveAsync(project);
            return Json(200, await DtoForProjectAsync(project));
        }
        finally
        {
            TryDeleteFile(staged);
        }
    }

    private async Task<HttpResponse> SetLyricsAsync(Guid id, AutomationRequest request)
    {
        var project = await LoadProjectForWritingAsync(id);
        var data = request.BodyData();
        // An empty body and one that is not valid UTF-8 are both refused with 400, for every
        // format, although only plain text uses the decoded string.
        var rawBody = data is { Length: > 0 } ? TryDecodeUtf8(data) : null;
        if (rawBody is null)
        {
            throw new AutomationFailure(400, "empty_body", "POST the .lrc, .srt or plain-text lyrics as the request body.");
        }

        // The format comes from ?format=, else from the upload name's extension, which defaults to
        // lrc through "lyrics.lrc"; ?filename=song.SRT selects srt, and a name without an
        // extension gives "" and is parsed as plain text.
        var requested = (request.Head.Query.GetValueOrDefault("format") ?? Path.GetExtension(UploadFileName(request, "lyrics.lrc")).TrimStart('.')).ToLowerInvariant();
        List<LyricLine> lines;
        switch (requested)
        {
            case "lrc":
            case "srt":
            {
                // The importers read from a file, so the raw body bytes are staged under a fixed
                // name whose extension matches the chosen format, then deleted.
                var staged = await StageUploadAsync(request, requested == "lrc" ? "lyrics.lrc" : "lyrics.srt");
                try
                {
                    lines = requested == "lrc"
                        ? await LrcSrtImporter.ImportLrcAsync(staged)
                        : await LrcSrtImporter.ImportSrtAsync(staged);
                }
                finally
                {
                    TryDeleteFile(staged);
                }

                break;
            }
            case "txt":
            case "":
                // Plain text is parsed straight from the decoded string, without staging.
                lines = LrcSrtImporter.ParsePlainText(rawBody);
                break;
            default:
                throw new AutomationFailure(415, "unsupported_lyric_format", "Use ?format=lrc, ?format=srt or ?format=txt.");
        }

        if (lines.Count == 0)
        {
            throw new AutomationFailure(422, "no_lyric_lines", "No lyric lines could be parsed out of that body.");
        }

        // Only the first Lyrics-kind layer is considered; if its content is not LyricsContent, a
        // new lyrics layer is added instead of replacing it.
        var existingLyrics = project.Layers.FindIndex(l => l.Kind == LayerKind.Lyrics);
        if (existingLyrics >= 0 && project.Layers[existingLyrics].Content is LyricsContent content)
        {
            content.Lines = lines;
        }
        else
        {
            if (project.Layers.Count >= Project.MaxLayers)
            {
                throw new AutomationFailure(409, "layer_limit_reached", "A project can hold up to 50 layers.");
            }

            var lyricsContent = new LyricsContent { Lines = lines };
            // Appended at the end of the list, the opposite end from artwork inserted at index 0,
            // centred and sized 0.86 by 0.40 in normalised canvas units.
            project.Layers.Add(new Layer
            {
                Name = "Lyrics",
                Content = lyricsContent,
                Transform = new LayerTransform
                {
                    Position = NormalizedPoint.Center,
                    Size = new NormalizedSize(0.86, 0.40),
                },
            });
        }

        await SaveAsync(project);
        return Json(200, await DtoForProjectAsync(project));
    }

    private async Task<HttpResponse> UpdateLayerAsync(Guid id, Guid layerId, AutomationRequest request)
    {
        var project = await LoadProjectForWritingAsync(id);
        var index = project.Layers.FindIndex(l => l.Id == layerId);
        if (index < 0)
        {
            throw new AutomationFailure(404, "layer_not_found", $"No layer {layerId} in this project.");
        }

        // Decoded after the layer lookup, so an unknown layer answers 404 before the body is
        // examined.
        var body = Decode<UpdateLayerRequest>(request);
        var layer = project.Layers[index];
        if (NullIfEmpty(body.Name?.Trim()) is { } name)
        {
            layer.Name = name;
        }

        if (body.Hidden is { } hidden)
        {
            layer.IsHidden = hidden;
        }

        if (body.Opacity is { } opacity)
        {
            // Clamped to 0..1: 1.4 becomes 1 and -0.2 becomes 0.
            layer.Opacity = Math.Min(Math.Max(0, opacity), 1);
        }

        if (body.Text is { } text)
        {
            // This throws after name, visibility and opacity were set in memory but before
            // SaveAsync, so a rejected request persists none of them.
            if (layer.Content is not TextContent textContent)
            {
                throw new AutomationFailure(409, "not_a_text_layer", $"Layer '{layer.Name}' is a {AutomationWireStrings.From(layer.Kind)} layer; only text layers accept 'text'.");
            }

            textContent.Text = text;
        }

        await SaveAsync(project);
        return Json(200, await DtoForProjectAsync(project));
    }

    private async Task<HttpResponse> CreateExportAsync(Guid id, AutomationRequest request)
    {
        // A plain load, not the writing one: exports are allowed while the project is open in an
        // editor, and render its last saved state.
        var project = await LoadProjectAsync(id);
        var body = Decode<CreateExportRequest>(request, allowingEmpty: true);

        // Whatever rendition the user last exported with, overridden by anything this request names
        // -- an automated export must not silently downgrade to a default the user never chose.
        var settings = project.LastExportSettings ?? new ExportSettings();
        // Each request field overrides only its own setting; {"codec":"hevc"} keeps the last
        // export's resolution and frame rate.
        if (body.Resolution is { } resolutionRaw)
        {
            settings.Resolution = ResolutionFrom(resolutionRaw)
                ?? throw new AutomationFailure(400, "bad_resolution", $"Unknown resolution '{resolutionRaw}'. Use 720p, 1080p, 1440p or 2160p.");
        }

        if (body.FrameRate is { } frameRate)
        {
            // The raw integer must be a defined ExportFrameRate value and is then cast straight to
            // it, so clients send the enum's numeric values.
            if (!Enum.IsDefined(typeof(ExportFrameRate), frameRate))
            {
                throw new AutomationFailure(400, "bad_frame_rate", $"Unknown frame rate {frameRate}. Use 30 or 60.");
            }

            settings.FrameRate = (ExportFrameRate)frameRate;
        }

        if (body.Codec is { } codec)
        {
            // Codec names are case-insensitive: "HEVC" and "hevc" both select Hevc.
            settings.Codec = codec.ToLowerInvariant() switch
            {
                "h264" => ExportCodec.H264,
                "hevc" => ExportCodec.Hevc,
                _ => throw new AutomationFailure(400, "bad_codec", $"Unknown codec '{codec}'. Use h264 or hevc."),
            };
        }

        // 128000 is raised to 256000 and 400000 is lowered to 320000.
        if (body.AudioBitrate is int bitrate)
        {
            settings.AudioBitrate = Math.Min(Math.Max(256_000, bitrate), 320_000); // the encoder's own valid range
        }

        // Without a file name in the body the project name is used; the sanitized name and the
        // automation Exports folder then go to UniqueOutputPath.
        var fileName = ExportCoordinator.SanitizedFileName(body.FileName ?? project.Name);
        var directory = AutomationExportsDirectory();
        var outputPath = ExportCoordinator.UniqueOutputPath(directory, fileName);

        // Analysis and decoded images are resolved here and handed to the export.
        var analysis = await ResolveAnalysisAsync(project);
        var decodedImages = await ResolveDecodedImagesAsync(project);
        // Every custom font the font manager knows is passed, not only those the project uses.
        var fontPaths = _fonts.CustomFonts.Select(f => f.FilePath).ToList();

        // Premium layers are always included; the 202 response describes the queued job, which
        // clients poll through GET /v1/exports/{id}.
        var job = ExportCoordinator.Submit(
            project, settings, outputPath,
            _exportQueue, _renderEngineError, analysis,
            project.Audio?.Media.WindowsFilePath, includesPremiumLayers: true, decodedImages,
            customFontPaths: fontPaths);

        return HttpResponse.Json(202, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(DtoForJob(job), AutomationDto.EncodeOptions));
    }

    private HttpResponse ListExports(AutomationRequest request)
    {
        // With no renderer the list is empty.
        IReadOnlyList<ExportJob> jobs = _exportQueue?.Jobs ?? [];
        // A projectID that doesn't parse as a UUID is ignored and every job is listed.
        if (request.Head.Query.TryGetValue("projectID", out var projectFilter) && Guid.TryParse(projectFilter, out var filterId))
        {
            jobs = jobs.Where(j => j.ProjectId == filterId).ToList();
        }

        return Json(200, jobs.Select(DtoForJob).ToList());
    }

    private HttpResponse ShowExport(Guid id) => Json(200, DtoForJob(FindJob(id)));

    private HttpResponse CancelExport(Guid id)
    {
        var job = FindJob(id);
        if (_exportQueue is null)
        {
            return HttpResponse.NoContent();
        }

        // A job in a terminal status is removed from the queue; any other job is only cancelled
        // and stays listed with its new status.
        if (job.Status.IsTerminal())
        {
            _exportQueue.Remove(id);
            // Cancelling an already-finished export drops it from the list and deletes the file it
            // wrote. User exports are never automation's to delete.
            if (job.OutputPath.StartsWith(AutomationExportsDirectory(), StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(job.OutputPath);
            }
        }
        else
        {
            _exportQueue.Cancel(id);
        }

        // Both branches answer 204; an unknown id already failed with 404 in FindJob.
        return HttpResponse.NoContent();
    }

    private HttpResponse DownloadExport(Guid id)
    {
        var job = FindJob(id);
        // Any status other than Completed, failure included, answers 409 naming the current
        // status.
        if (job.Status != ExportJobStatus.Completed)
        {
            throw new AutomationFailure(409, "export_not_ready", $"Export is '{AutomationWireStrings.From(job.Status)}'. Poll GET /v1/exports/{id} until it is 'completed'.");
        }

        // Streamed from disk, never buffered -- a finished export can run to gigabytes.
        if (!File.Exists(job.OutputPath))
        {
            // A completed job whose file was removed from disk answers 410 rather than 404.
            throw new AutomationFailure(410, "export_file_missing", $"The finished file is no longer on disk at {job.OutputPath}.");
        }

        var length = new FileInfo(job.OutputPath).Length;
        return new HttpResponse(200, new Dictionary<string, string>
        {
            ["Content-Type"] = "video/mp4",
            ["Content-Disposition"] = $"attachment; filename=\"{Path.GetFileName(job.OutputPath)}\"",
        }, HttpBody.FromFile(job.OutputPath, length), false);
    }


    // -- shared helpers --

    private async Task<Project> LoadProjectAsync(Guid id)
    {
        var bundlePath = _projectStore.BundlePath(id);
        // The bundle must exist as a file; a missing one answers 404 before the store is asked to
        // open it.
        if (!File.Exists(bundlePath))
        {
            throw new AutomationFailure(404, "project_not_found", $"No project {id}.");
        }

        try
        {
            return await _projectStore.OpenAsync(bundlePath);
        }
        catch (AutomationFailure)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new AutomationFailure(500, "project_unreadable", ex.Message);
        }
    }

    private async Task<Project> LoadProjectForWritingAsync(Guid id)
    {
        // Checked before loading, so an open project answers 409 even when reading it would also
        // fail.
        if (_openProjects.IsOpen(id))
        {
            throw new AutomationFailure(409, "project_open_in_editor", $"Project {id} is open in an editor window; its autosave would overwrite this change. Close the window and retry.");
        }

        return await LoadProjectAsync(id);
    }

    private async Task SaveAsync(Project project)
    {
        // Every save in this router goes through here, so Touch runs before each write and any
        // store error becomes 500 project_save_failed.
        project.Touch();
        try
        {
            await _projectStore.SaveAsync(project, _projectStore.BundlePath(project.Id));
        }
        catch (Exception ex)
        {
            throw new AutomationFailure(500, "project_save_failed", ex.Message);
        }
    }

    private ExportJob FindJob(Guid id)
        => _exportQueue?.Jobs.FirstOrDefault(j => j.Id == id)
            ?? throw new AutomationFailure(404, "export_not_found", $"No export {id}.");

    /// <summary>
    /// Ids are compared exactly and case-sensitively.
    /// </summary>
    private VideoTemplate TemplateWithId(string id) =>
        _templates.Templates().FirstOrDefault(t => t.Id == id)
        ?? throw new AutomationFailure(404, "template_not_found", $"No template '{id}'. List them with GET /v1/templates.");

    /// <summary>
    /// Local time to the minute, so two unnamed projects created in the same minute share a name.
    /// </summary>
    private static string DefaultProjectName() => $"Jaltedex {DateTime.Now:yyyy-MM-dd HH:mm}";

    /// <summary>
    /// Writes the body to a fresh temp file that keeps the name's extension (the audio probe may
    /// need the real extension): in-memory bodies are written out, file-backed bodies copied.
    /// </summary>
    private static async Task<string> StageUploadAsync(AutomationRequest request, string name)
    {
        // Empty bodies are refused here as well; callers check ByteCount earlier with
        // endpoint-specific messages.
        if (request.Body.Kind == AutomationRequestBodyKind.Empty)
        {
            throw new AutomationFailure(400, "empty_body", "The request body is empty.");
        }

        var extension = Path.GetExtension(name);
        // A fresh GUID in N format keeps concurrent uploads apart; only the extension of the
        // upload name is kept, never its stem.
        var staged = Path.Combine(Path.GetTempPath(), $"jaltedex-staged-{Guid.NewGuid():N}{extension}");
        switch (request.Body.Kind)
        {
            case AutomationRequestBodyKind.Data:
                await File.WriteAllBytesAsync(staged, request.Body.Data!);
                break;
            case AutomationRequestBodyKind.File:
                // File-backed bodies are copied, not moved, so the request's own file is left in
                // place.
                File.Copy(request.Body.FilePath!, staged, overwrite: true);
                break;
        }

        return staged;
    }

    /// <summary>
    /// Sources in order: ?filename=, then the Content-Disposition name, then the fallback.
    /// Path.GetFileName drops any directory part, so "../music/a.mp3" becomes "a.mp3".
    /// </summary>
    private static string UploadFileName(AutomationRequest request, string fallback) =>
        Path.GetFileName(
            request.Head.Query.GetValueOrDefault("filename")
            ?? FilenameFromContentDisposition(request.Head.Header("content-disposition"))
            ?? fallback)
        .Replace("/", "-");

    /// <summary>
    /// The body's own name from a Content-Disposition header (RFC 6266):
    /// 'attachment; filename="song.mp3"'.
    /// </summary>
    public static string? FilenameFromContentDisposition(string? value)
    {
        if (value is null)
        {
            return null;
        }

        // The marker is matched case-sensitively, so a header with "FILENAME=" yields null.
        var marker = value.IndexOf("filename=", StringComparison.Ordinal);
        if (marker < 0)
        {
            return null;
        }

        // What follows the first "filename=" up to the next semicolon is taken, then outer quotes
        // and apostrophes are trimmed. 'attachment; filename="song.mp3"; size=3' gives song.mp3. A
        // header whose value trims down to nothing gives null, so the caller falls back.
        var name = value[(marker + "filename=".Length)..].Split(';')[0].Trim().Trim('"', '\'', ';');
        return name.Length > 0 ? name : null;
    }

    public static ExportResolution? ResolutionFrom(string raw)
    {
        // Lowercased and trimmed; "p1080" matches directly, otherwise every "p" is removed, so
        // "1080p", " P1080 " and "1080" give P1080, "4K" gives P2160 and "2k" gives P1440.
        var normalized = raw.ToLowerInvariant().Trim();
        return normalized switch
        {
            "p720" => ExportResolution.P720,
            "p1080" => ExportResolution.P1080,
            "p1440" => ExportResolution.P1440,
            "p2160" => ExportResolution.P2160,
            _ => normalized.Replace("p", "") switch
            {
                "720" => ExportResolution.P720,
                "1080" => ExportResolution.P1080,
                "1440" or "2k" => ExportResolution.P1440,
                "2160" or "4k" => ExportResolution.P2160,
                _ => null,
            },
        };
    }

    private string MediaDirectory(Guid projectId)
    {
        // The same path TryDeleteMediaDirectory removes; created on each call so the copy into it
        // never meets a missing folder.
        var directory = Path.Combine(_automationRoot, "Media", projectId.ToString());
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static string MediaDestination(string mediaDirectory, string fileName)
    {
        return Path.Combine(mediaDirectory, fileName);
    }

    private string AutomationExportsDirectory()
    {
        var directory = Path.Combine(_automationRoot, "Exports");
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static void TryDeleteFile(string path)
    {
        // Only I/O and access errors are swallowed; File.Delete doesn't throw for a missing file,
        // so deleting an already-removed path is silent.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private void TryDeleteMediaDirectory(Guid projectId)
    {
        try
        {
            // Built like MediaDirectory but without creating it, so a project that never had
            // uploads has nothing to remove.
            var directory = Path.Combine(_automationRoot, "Media", projectId.ToString());
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Strict UTF-8: bytes that aren't valid UTF-8 -> null.</summary>
    private static string? TryDecodeUtf8(byte[] data)
    {
        try
        {
            return new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// The whole file is decoded into memory and fed to the analyzer as one chunk on the thread
    /// pool at 30 analysis frames per second; a decoder reporting zero channels is analyzed as one
    /// channel.
    /// </summary>
    private static Task<AudioAnalysis> AnalyzeAsync(string filePath) => Task.Run(async () =>
    {
        using var decoder = new AudioFileDecoder(filePath);
        var samples = await decoder.ReadAllSamplesAsync();
        var analyzer = new StreamingAudioAnalyzer(decoder.SampleRate, Math.Max(1, decoder.Channels), framesPerSecond: 30);
        analyzer.ProcessChunk(samples, samples.Length);
        analyzer.FinalizeAnalysis();
        return analyzer.GetAnalysis(decoder.DurationSeconds);
    });

    /// <summary>
    /// Reuses the analysis already run for this path and analyzes on demand otherwise -- an
    /// automated export must be as reactive as a hand-driven one.
    /// </summary>
    private async Task<AudioAnalysis?> ResolveAnalysisAsync(Project project)
    {
        var path = project.Audio?.Media.WindowsFilePath;
        // No audio, or a file no longer on disk, gives null and the export proceeds without
        // analysis.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return null;
        }

        if (_analysisByPath.TryGetValue(path, out var cached))
        {
            return cached;
        }

        var analysis = await AnalyzeAsync(path);
        // Cached under the same path SetAudioAsync uses, so the project's DTO reports Analyzed
        // afterwards.
        _analysisByPath[path] = analysis;
        return analysis;
    }

    /// <summary>
    /// Every image layer's decoded pixels, keyed as ImageRenderer.ResolveKey names the layer's
    /// media.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, (int Width, int Height, byte[] Pixels)>> ResolveDecodedImagesAsync(Project project)
    {
        var result = new Dictionary<string, (int Width, int Height, byte[] Pixels)>();
        foreach (var layer in project.Layers)
        {
            if (layer.Content is not ImageContent image)
            {
                continue;
            }

            // Layers sharing one media key are decoded once; a layer whose key is empty is
            // skipped.
            var key = ImageRenderer.ResolveKey(image.Media);
            if (string.IsNullOrEmpty(key) || result.ContainsKey(key))
            {
                continue;
            }

            // Catalog media resolves through the catalog locator; other media uses its stored file
            // path.
            var path = image.Media.CatalogId is not null
                ? _catalog.LocalPath(image.Media.CatalogId)
                : image.Media.WindowsFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                continue; // silently omitted: one missing image never sinks a render
            }

            var decoded = await Task.Run(() => DecodeImageFile(path));
            // A null decode is left out just like a missing file.
            if (decoded is { } d)
            {
                result[key] = d;
            }
        }

        return result;
    }

    /// <summary>
    /// Decodes an image file into tightly packed 32-bit ARGB pixel rows.
    /// </summary>
    private static (int Width, int Height, byte[] Pixels)? DecodeImageFile(string path)
    {
        using var source = new System.Drawing.Bitmap(path);
        // Redrawing into a fresh 32bpp ARGB bitmap brings any source pixel format to one layout
        // before the bytes are read.
        using var argb = new System.Drawing.Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(argb))
        {
            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        }

        var rect = new System.Drawing.Rectangle(0, 0, argb.Width, argb.Height);
        var data = argb.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Each row is copied from Scan0 plus y times Stride, so any padding after a row is
            // dropped; a 3-pixel-wide image gives 12-byte rows and 12 x height bytes in all.
            var rowBytes = argb.Width * 4;
            var pixels = new byte[rowBytes * argb.Height];
            for (var y = 0; y < argb.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * rowBytes, rowBytes);
            }

            return (argb.Width, argb.Height, pixels);
        }
        finally
        {
            argb.UnlockBits(data);
        }
    }

    private static HttpResponse Json<T>(int status, T value) =>
        HttpResponse.Json(status, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, AutomationDto.EncodeOptions));

    private static T Decode<T>(AutomationRequest request, bool allowingEmpty = false) where T : new()
    {
        var data = request.BodyData();
        // An empty body yields a default-constructed request where allowed, otherwise 400.
        if (data is null or { Length: 0 })
        {
            return allowingEmpty ? new T() : throw new AutomationFailure(400, "empty_body", "This endpoint needs a JSON body.");
        }

        try
        {
            // A literal JSON null deserializes to null and gets the same 400 as malformed JSON.
            return System.Text.Json.JsonSerializer.Deserialize<T>(data, AutomationDto.DecodeOptions)
                ?? throw new AutomationFailure(400, "malformed_json", "The body is not valid JSON for this endpoint.");
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new AutomationFailure(400, "malformed_json", $"The body is not valid JSON for this endpoint: {ex.Message}");
        }
    }

    private static Guid Uuid(string raw, string label) =>
        Guid.TryParse(raw, out var id) ? id : throw new AutomationFailure(400, "bad_identifier", $"'{raw}' is not a valid {label} UUID.");

    private static AspectRatio? AspectRatioFrom(string? raw)
    {
        if (raw is null)
        {
            return null;
        }

        // Matching is exact and case-sensitive against each value's wire string; a null input
        // above means the field was omitted.
        foreach (var candidate in Enum.GetValues<AspectRatio>())
        {
            if (AutomationWireStrings.From(candidate) == raw)
            {
                return candidate;
            }
        }

        var expected = string.Join(", ", Enum.GetValues<AspectRatio>().Select(AutomationWireStrings.From));
        throw new AutomationFailure(400, "bad_aspect_ratio", $"Unknown aspect ratio '{raw}'. Use {expected}.");
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    private static HttpResponse NotFound() =>
        AutomationError.Response(404, "not_found", "Unknown endpoint. GET /v1/health lists what this build speaks.");

    private static HttpResponse MethodNotAllowed(string allowed)
    {
        var response = AutomationError.Response(405, "method_not_allowed", $"Allowed here: {allowed}.");
        // The Allow header lists the same methods as the message, for example "GET, POST".
        response.Headers["Allow"] = allowed;
        return response;
    }

    private async Task<ProjectDto> DtoForProjectAsync(Project project)
    {
        var analysisPath = project.Audio?.Media.WindowsFilePath;
        // Analyzed reflects only this router's cache, not whether the project was ever analyzed
        // elsewhere.
        var analyzed = analysisPath is not null && _analysisByPath.ContainsKey(analysisPath);

        await Task.CompletedTask;
        return new ProjectDto
        {
            Id = project.Id.ToString(),
            Name = project.Name,
            AspectRatio = AutomationWireStrings.From(project.AspectRatio),
            DurationSeconds = project.Duration,
            TemplateId = project.TemplateId,
            CreatedAt = project.CreatedAt,
            ModifiedAt = project.ModifiedAt,
            OpenInEditor = _openProjects.IsOpen(project.Id),
            Audio = project.Audio is { } audio
                ? new AudioDto
                {
                    FileName = audio.Media.FileName,
                    SourceDurationSeconds = audio.SourceDuration,
                    TrimStartSeconds = audio.TrimStart,
                    TrimEndSeconds = audio.TrimEnd,
                    FadeInSeconds = audio.FadeIn,
                    FadeOutSeconds = audio.FadeOut,
                    Analyzed = analyzed,
                }
                : null,
            Layers = project.Layers.Select(layer => new LayerDto
            {
                Id = layer.Id.ToString(),
                Name = layer.Name,
                Kind = AutomationWireStrings.From(layer.Kind),
                Hidden = layer.IsHidden,
                Opacity = layer.Opacity,
                // Nothing is paywalled; the contract field stays (false, always).
                Premium = false,
                Text = (layer.Content as TextContent)?.Text,
                LyricLineCount = (layer.Content as LyricsContent)?.Lines.Count,
            }).ToList(),
            ExportHistory = project.ExportHistory.Select(record => new ExportRecordDto
            {
                Id = record.Id.ToString(),
                FileName = record.FileName,
                CompletedAt = record.CompletedAt,
                FileSizeBytes = record.FileSizeBytes,
                Resolution = AutomationWireStrings.From(record.Settings.Resolution),
                FrameRate = (int)record.Settings.FrameRate,
                Codec = AutomationWireStrings.From(record.Settings.Codec),
            }).ToList(),
        };
    }

    private static ExportJobDto DtoForJob(ExportJob job)
    {
        // A size is reported only for a completed job whose file still exists; DownloadPath is
        // filled for every job, though only a completed one can be downloaded.
        long? size = null;
        if (job.Status == ExportJobStatus.Completed && File.Exists(job.OutputPath))
        {
            size = new FileInfo(job.OutputPath).Length;
        }

        return new ExportJobDto
        {
            Id = job.Id.ToString(),
            ProjectId = job.ProjectId.ToString(),
            ProjectName = job.ProjectName,
            Status = AutomationWireStrings.From(job.Status),
            Progress = job.Fraction,
            EstimatedSecondsRemaining = job.EstimatedSecondsRemaining,
            ErrorMessage = job.ErrorMessage,
            CreatedAt = job.CreatedAt,
            FinishedAt = job.FinishedAt,
            FileName = Path.GetFileName(job.OutputPath),
            FileSizeBytes = size,
            DownloadPath = $"/v1/exports/{job.Id}/file",
            Settings = new ExportSettingsDto
            {
                Resolution = AutomationWireStrings.From(job.Settings.Resolution),
                FrameRate = (int)job.Settings.FrameRate,
                Codec = AutomationWireStrings.From(job.Settings.Codec),
                AudioBitrate = job.Settings.AudioBitrate,
                Watermark = false,
            },
            OmitsPremiumLayers = false,
        };
    }
}
