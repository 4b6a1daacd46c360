/*
 * Calls MFStartup at most once per process through double-checked locking: an unlocked check for
 * the fast path, then a recheck under the lock so concurrent first callers start it once.
 */
using Vortice;
using Vortice.MediaFoundation;

namespace Jaltedex.Core.Rendering;

/// <summary>
/// Process-wide one-time start of the Media Foundation runtime.
/// </summary>
public static class MediaFoundationRuntime
{
    private static readonly object Gate = new();
    private static bool _started;

    public static void EnsureStarted()
    {
        if (_started)
        {
            return;
        }
        lock (Gate)
        {
            if (_started)
            {
                return;
            }
            MediaFactory.MFStartup(false);
            _started = true;
        }
    }
}
