// Part of the non-Windows stand-in for the Vortice.Direct2D1 and Vortice.MediaFoundation packages
// (3.8.3). On Windows the real packages are referenced instead and this project is not built.
//
// This namespace exists only in the stand-in: it holds the common base of the stand-in COM
// wrapper classes, so that each of them is disposable the way the real wrappers (SharpGen
// ComObject) are. Nothing in the application names it.

namespace Vortice.Stubs;

/// <summary>
/// Base of every stand-in COM wrapper: holds no native object, so disposing only marks it
/// disposed. Disposing twice is harmless, as with the real wrappers.
/// </summary>
public abstract class StubComObject : IDisposable
{
    private protected StubComObject()
    {
    }

    /// <summary>True once <see cref="Dispose()"/> has run.</summary>
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }
        IsDisposed = true;
        DisposeCore();
        GC.SuppressFinalize(this);
    }

    /// <summary>Frees whatever managed or unmanaged memory a stand-in object holds.</summary>
    private protected virtual void DisposeCore()
    {
    }
}
