using System.Collections.Generic;
using Jaltedex.Model;

namespace Jaltedex.Services;

/// <summary>
/// Hard-coded built-in template catalog: code-built entries, never shipped binary files,
/// composed by <see cref="TemplateFactory"/>.
/// </summary>
public class BuiltInTemplateProvider : ITemplateProviding
{
    /// <summary>
    /// Builds a fresh list on every call - <see cref="TemplateLibrary.Apply"/> clones from the
    /// returned instance, so the built-in catalog is never mutated.
    /// </summary>
    public List<VideoTemplate> Templates() => TemplateFactory.All();
}
