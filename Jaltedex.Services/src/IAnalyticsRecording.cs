/*
 * Contract for handing a single analytics event to a recorder; Record returns nothing.
 */
using System.Text.Json;
using Jaltedex.Persistence;

namespace Jaltedex.Services;

public interface IAnalyticsRecording
{
    void Record(AnalyticsEvent @event);
}
