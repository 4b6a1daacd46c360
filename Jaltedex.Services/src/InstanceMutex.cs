namespace Jaltedex.Services;

/// <summary>
/// The single-instance guard for the whole app: a well-known mutex name.
/// </summary>
public static class InstanceMutex
{
    /// <summary>
    /// Name of the guard mutex. It carries no "Global\" prefix, so it is a per-session object.
    /// </summary>
    public const string Name = "Jaltedex-7C4F1B2E-9A63-4D18-B0E5-2F8A6C31D74B";

    /// <summary>
    /// Create the guard mutex, or null when Windows won't — a blocked app is strictly worse than a
    /// possibly-doubled one, so callers must treat null as "proceed unguarded".
    /// </summary>
    public static Mutex? TryCreate() => TryCreate(Name);

    /// <param name="name">The mutex name; <see cref="TryCreate()"/> passes <see cref="Name"/>.</param>
    internal static Mutex? TryCreate(string name)
    {
        try
        {
            // Not owned on creation; a caller learns whether another copy runs by waiting on or
            // checking the handle itself.
            return new Mutex(initiallyOwned: false, name);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            // A blocked guard is strictly worse than a possibly-doubled one.
            return null;
        }
    }
}
