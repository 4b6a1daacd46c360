/*
 * Counts live connections under a lock: TryAcquire increments only while below the limit, and
 * Release never lets the count drop below zero.
 */
namespace Jaltedex.Automation;

/// <summary>Bounds how many connections are served at once.</summary>
internal sealed class ConnectionCounter
{
    private readonly object _lock = new();
    private int _count;

    public bool TryAcquire(int limit)
    {
        lock (_lock)
        {
            if (_count >= limit)
                return false;
            _count++;
            return true;
        }
    }

    public void Release()
    {
        lock (_lock)
            _count = Math.Max(0, _count - 1);
    }
}
