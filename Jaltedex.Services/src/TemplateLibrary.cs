using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jaltedex.Model;
using Jaltedex.Persistence;

namespace Jaltedex.Services;

/// <summary>
/// Browses/loads/saves video templates: merges the built-in catalog with the user's saved
/// "My templates" folder.
/// <para>
/// <see cref="Apply"/> snapshots a template's layout into a project: it copies the template's
/// layers/scenes/background/export-settings in, while deliberately <i>preserving</i> the
/// project's own identity - Id, Name, CreatedAt, Audio, ExportHistory, and AspectRatio.
/// Neither the template nor its cloned source is ever mutated.
/// </para>
/// <para>
/// Every applied layer gets a freshly generated Guid - a template's own layer ids must never
/// collide with ids already on the target project, or with any other project the same
/// template is applied to.
/// </para>
/// </summary>
public class TemplateLibrary
{
    private readonly ITemplateProviding _builtInProvider;
    private readonly UserTemplateProvider _userProvider;

    /// <summary>
    /// Fired after a user-template add/delete, so the gallery merely re-queries its already-held
    /// <see cref="TemplateLibrary"/> reference instead of reconstructing it.
    /// </summary>
    public event Action Changed;

    /// <summary>Built-in catalog, loaded on construction and on every <see cref="Reload"/>.</summary>
    public IReadOnlyList<VideoTemplate> BuiltIn { get; private set; } = new List<VideoTemplate>();

    /// <summary>
    /// User-saved "My templates", re-scanned from the "MyTemplates" folder after each
    /// add/delete (<see cref="Reload"/>) - the folder is the source of truth.
    /// </summary>
    public IReadOnlyList<VideoTemplate> Mine { get; private set; } = new List<VideoTemplate>();

    /// <summary>
    /// Both providers are constructor parameters (defaulting to the real built-in and
    /// current-user user provider) so unit tests can substitute temp-directory versions.
    /// </summary>
    public TemplateLibrary(ITemplateProviding builtInProvider = null, UserTemplateProvider userProvider = null)
    {
        _builtInProvider = builtInProvider ?? new BuiltInTemplateProvider();
        _userProvider = userProvider ?? new UserTemplateProvider();
        Reload();
    }

    /// <summary>Re-reads both sources - called after a save/delete (and is public so a test can force a re-scan).</summary>
    public void Reload()
    {
        // Both lists are replaced wholesale, so references taken before a reload keep showing the
        // old snapshot.
        BuiltIn = _builtInProvider.Templates();
        Mine = _userProvider.Templates();
    }

    /// <summary>
    /// Filters the built-in catalog only (user templates are saved as category <see cref="TemplateCategory.Lyric"/>).
    /// Query is a case-insensitive name-contains match; a blank query matches everything in the category.
    /// A null category or aspect does not narrow the result.
    /// </summary>
    public List<VideoTemplate> Templates(TemplateCategory? category = null, AspectRatio? aspect = null, string query = "")
    {
        return BuiltIn.Where(template =>
            (!category.HasValue || template.Category == category.Value)
            && (!aspect.HasValue || template.DesignedFor == aspect.Value)
            && (query.Trim().Length == 0
                || template.Name.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// The UI is responsible for prompting before calling this; it does not re-prompt. Mutates
    /// <paramref name="project"/> in place, snapshotting the template's layout in while
    /// preserving the project's identity (see class summary), then calls
    /// <see cref="Project.Touch"/> so the change is persisted.
    /// </summary>
    public void Apply(VideoTemplate template, Project project)
    {
        // Preserve the project's own identity across the replacement (see class summary).
        AudioTrackRef preservedAudio = project.Audio;
        // Capture these before overwriting anything, because the assignments below replace fields
        // that may hold the same references.
        Guid preservedId = project.Id;
        string preservedName = project.Name;
        DateTime preservedCreatedAt = project.CreatedAt;
        List<ExportRecord> preservedExportHistory = project.ExportHistory;
        AspectRatio preservedAspectRatio = project.AspectRatio;

        // Deep-clone the template's project (JSON round-trip - same fidelity as project
        // save/load) and source the layout from the clone, never the original: the applied
        // project must not share mutable layer/scene instances with the template object.
        Project source = CloneProject(template.Project);

        // Only layout fields are copied from the clone; anything not listed here keeps the
        // project's current value.
        project.SchemaVersion = source.SchemaVersion;
        project.FormatOrigin = source.FormatOrigin;
        project.Background = source.Background;
        project.Layers = source.Layers;
        project.Scenes = source.Scenes;
        project.LastExportSettings = source.LastExportSettings;

        // Restoring identity after the copy keeps the order safe even if a later change adds an
        // identity field to the copy list.
        project.Id = preservedId;
        project.Name = preservedName;
        project.CreatedAt = preservedCreatedAt;
        project.Audio = preservedAudio;
        project.ExportHistory = preservedExportHistory;
        project.AspectRatio = preservedAspectRatio;
        // TemplateId is set from the template rather than restored, recording which template the
        // layout came from.
        project.TemplateId = template.Id;

        // Fresh layer ids for every applied layer (see class summary).
        foreach (Layer layer in project.Layers)
            layer.Id = Guid.NewGuid();

        // Touch runs last, so it sees the finished state with the identity restored and the new
        // layer ids.
        project.Touch();
    }

    /// <summary>
    /// Snapshots a project as a user template: clears audio/history/template-link so the saved
    /// file is a clean, reusable layout rather than a specific song's render. The project itself
    /// is left untouched (clone + adapt). Returns the saved template.
    /// </summary>
    public VideoTemplate SaveAsMyTemplate(Project project, string name)
    {
        Project adapted = CloneProject(project);
        // Changes are made on the clone, so the caller's project keeps its audio, history and
        // template link.
        adapted.Audio = null;
        adapted.ExportHistory = new List<ExportRecord>();
        adapted.TemplateId = null;

        var saved = new VideoTemplate(
            id: "user-" + Guid.NewGuid(),
            name: name,
            category: TemplateCategory.Lyric,
            designedFor: project.AspectRatio,
            project: adapted);

        _userProvider.Save(saved);
        // Reload comes before Changed, so handlers that re-query Mine already see the new file.
        Reload();
        Changed?.Invoke();
        return saved;
    }

    /// <summary>Deletes a user template's file by id - missing file is a silent no-op (same as the provider's contract).</summary>
    public void DeleteMyTemplate(string id)
    {
        _userProvider.Delete(id);
        // Reload and Changed fire even when nothing was deleted, so listeners always refresh.
        Reload();
        Changed?.Invoke();
    }

    private static Project CloneProject(Project project)
    {
        string json = JsonSerializer.Serialize(project, ProjectStore.JsonOptions);
        // The JSON round-trip copies only what the serializer writes, so members it ignores come
        // back at their defaults.
        return JsonSerializer.Deserialize<Project>(json, ProjectStore.JsonOptions)
               ?? throw new System.InvalidOperationException("Project round-trip deserialization returned null.");
    }
}
