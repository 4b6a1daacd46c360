using Jaltedex.Core.Audio;
using Jaltedex.Model;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Draws one layer's contribution into a per-layer target.
/// </summary>
public interface ILayerRenderer
{
    /// <summary>
    /// time is the timeline position; audioTime is passed separately to look up analysis data.
    /// </summary>
    void Render(RenderEngine engine, OffscreenTarget target, Project project,
        Layer layer, LayerGeometry geometry, AudioAnalysis? analysis, double time,
        double audioTime);
}
