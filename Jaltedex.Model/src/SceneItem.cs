using System.Text.Json.Serialization;

namespace Jaltedex.Model;

/// <summary>A time segment of the video.</summary>
public class SceneItem
{
    [JsonPropertyName("id")] public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")] public string Name { get; set; } = "";

    [JsonPropertyName("start")] public double Start { get; set; }

    [JsonPropertyName("end")] public double End { get; set; }

    /// <summary>What plays when this scene becomes active. Defaults to Fade.</summary>
    [JsonPropertyName("transition")] public SceneTransition Transition { get; set; } = SceneTransition.Fade;

    /// <summary>Length of the transition, in seconds.</summary>
    [JsonPropertyName("transitionDuration")] public double TransitionDuration { get; set; } = 0.6;

    /// <summary>
    /// Half-open range: at time == End this scene is inactive, so back-to-back scenes never both
    /// match.
    /// </summary>
    public bool Contains(double time) => time >= Start && time < End;

    /// <summary>0 = just entered, 1 = transition complete. Drives the renderer's
    /// crossfade.</summary>
    public double TransitionProgress(double time) {
        // Cut, or a non-positive duration, counts as already complete.
        if (TransitionDuration <= 0 || Transition == SceneTransition.Cut) return 1;
        // Before Start, elapsed is negative and clamps to 0. For example, a 0.6 s transition at
        // Start + 0.3 gives 0.5.
        var elapsed = time - Start;
        return elapsed >= TransitionDuration ? 1
            : Math.Clamp(elapsed / TransitionDuration, 0, 1);
    }
}
