/*
 * Defines the fixed set of analytics events as sealed subclasses nested in one abstract base, each
 * giving a constant event name and a string-to-string parameter map. Events without parameters all
 * return one shared empty map, while the others build their map once in the constructor and keep
 * it in a get-only property. Numbers are turned into strings here, so every value a recorder
 * receives is already text. The local recorder copies this map and then sets its own event,
 * timestamp and app_version keys, which would replace parameters with the same names.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Jaltedex.Services
{
    /// <summary>
    /// A typed analytics event. Each subclass declares its own event name and parameters, so
    /// recordings share a consistent schema without callers passing free-form strings around.
    /// </summary>
    public abstract class AnalyticsEvent
    {
        /// <summary>
        /// One empty map shared by every event that has no parameters, so reading Parameters
        /// allocates nothing. It is exposed only through the read-only interface.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> NoParameters =
            new Dictionary<string, string>();

        public abstract string Name { get; }

        public virtual IReadOnlyDictionary<string, string> Parameters => NoParameters;

        /// <summary>
        /// Protected, so an event can only be created through a subclass that supplies a Name.
        /// </summary>
        protected AnalyticsEvent()
        {
        }

        public sealed class AppOpened : AnalyticsEvent
        {
            public override string Name => "app_opened";
        }

        public sealed class OnboardingCompleted : AnalyticsEvent
        {
            public override string Name => "onboarding_completed";
        }

        public sealed class ProjectCreated : AnalyticsEvent
        {
            public override string Name => "project_created";

            public override IReadOnlyDictionary<string, string> Parameters { get; }

            /// <summary>
            /// A null template is recorded as "blank": ProjectCreated() gives template=blank, and
            /// ProjectCreated("podcast") gives template=podcast.
            /// </summary>
            public ProjectCreated(string? fromTemplate = null)
            {
                Parameters = new Dictionary<string, string>
                {
                    ["template"] = fromTemplate ?? "blank",
                };
            }
        }

        public sealed class LayerAdded : AnalyticsEvent
        {
            public override string Name => "layer_added";

            public override IReadOnlyDictionary<string, string> Parameters { get; }

            public LayerAdded(string kind)
            {
                Parameters = new Dictionary<string, string> { ["kind"] = kind };
            }
        }

        public sealed class AudioImported : AnalyticsEvent
        {
            public override string Name => "audio_imported";

            public override IReadOnlyDictionary<string, string> Parameters { get; }

            /// <summary>
            /// The invariant culture keeps the digits free of any culture-specific formatting, so
            /// 125 seconds is stored as "125".
            /// </summary>
            public AudioImported(int durationSeconds, string formatExtension)
            {
                Parameters = new Dictionary<string, string>
                {
                    ["duration_s"] = durationSeconds.ToString(CultureInfo.InvariantCulture),
                    ["format"] = formatExtension,
                };
            }
        }

        public sealed class ExportStarted : AnalyticsEvent
        {
            public override string Name => "export_started";

            public override IReadOnlyDictionary<string, string> Parameters { get; }

            public ExportStarted(string resolution, int fps, string codec)
            {
                Parameters = new Dictionary<string, string>
                {
                    ["resolution"] = resolution,
                    ["fps"] = fps.ToString(CultureInfo.InvariantCulture),
                    ["codec"] = codec,
                };
            }
        }

        public sealed class ExportFinished : AnalyticsEvent
        {
            public override string Name => "export_finished";

            public override IReadOnlyDictionary<string, string> Parameters { get; }

            public ExportFinished(string resolution, double seconds)
            {
                // The cast truncates toward zero rather than rounding, so 12.9 seconds is stored
                // as "12" and 0.4 seconds as "0".
                Parameters = new Dictionary<string, string>
                {
                    ["resolution"] = resolution,
                    ["elapsed_s"] = ((int)seconds).ToString(CultureInfo.InvariantCulture),
                };
            }
        }

        public sealed class ExportFailed : AnalyticsEvent
        {
            public override string Name => "export_failed";

            public override IReadOnlyDictionary<string, string> Parameters { get; }

            public ExportFailed(string reason)
            {
                Parameters = new Dictionary<string, string> { ["reason"] = reason };
            }
        }
    }
}
