// Stand-in for the Direct2D part (namespace Vortice.Direct2D1) of the Vortice.Direct2D1 3.8.3
// package, used on non-Windows builds only; Windows builds reference the real package.
//
// Written from the calls the application makes (BackgroundImageGenerator in Jaltedex.Services,
// TextRenderer and StickerRenderer in Jaltedex.Core.Rendering). Only those types and members are
// declared, with the names, parameter types and return types the real 3.8.3 API has, so the same
// caller code compiles against either. Types the served packages already hold
// (Vortice.DCommon.PixelFormat/AlphaMode, Vortice.RawRectF, Vortice.Mathematics.Color4/SizeI, the
// DXGI interfaces, SharpGen.Runtime.Result) are used, not redeclared.
//
// Behaviour: the factory, device, context, bitmaps, brushes and effects construct; drawing does
// nothing. A bitmap created with a size can be mapped and reads back as zeroed (transparent) pixels.

using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.Stubs;

namespace Vortice.Direct2D1;

// ---------------------------------------------------------------------------------------------
// Entry point
// ---------------------------------------------------------------------------------------------

public static class D2D1
{
    /// <summary>Creates a (stand-in) Direct2D factory of the requested interface.</summary>
    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded)
        where T : ID2D1Factory
    {
        return (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
    }
}

// ---------------------------------------------------------------------------------------------
// Enumerations
// ---------------------------------------------------------------------------------------------

/// <summary>
/// Direct2D's own feature level; declared because the real package has it, so a file that imports
/// both Vortice.Direct2D1 and Vortice.Direct3D must name Direct3D's FeatureLevel in full.
/// </summary>
public enum FeatureLevel
{
    Default = 0,
}

public enum FactoryType
{
    SingleThreaded = 0,
    MultiThreaded = 1,
}

[Flags]
public enum DeviceContextOptions
{
    None = 0,
}

[Flags]
public enum BitmapOptions
{
    None = 0,
    Target = 1,
    CannotDraw = 2,
    CpuRead = 4,
}

[Flags]
public enum MapOptions
{
    None = 0,
    Read = 1,
    Write = 2,
    Discard = 4,
}

public enum PrimitiveBlend
{
    SourceOver = 0,
    Add = 3,
}

public enum AntialiasMode
{
    PerPrimitive = 0,
    Aliased = 1,
}

/// <summary>
/// Direct2D's interpolation mode. Like the real one it shares its name with
/// <c>Vortice.Direct3D.InterpolationMode</c>, so code importing both namespaces must qualify it.
/// </summary>
public enum InterpolationMode
{
    NearestNeighbor = 0,
    Linear = 1,
}

public enum CompositeMode
{
    SourceOver = 0,
}

/// <summary>Mode of the built-in Blend effect (<see cref="Effects.Blend"/>).</summary>
public enum BlendMode
{
    SoftLight = 12,
}

/// <summary>
/// Direct2D's blend factor. No caller uses it; it is declared because the real package has it,
/// so that code importing both Vortice.Direct2D1 and Vortice.Direct3D11 meets the same name clash
/// with <c>Vortice.Direct3D11.Blend</c> here as on Windows.
/// </summary>
public enum Blend
{
    One = 2,
    InverseSourceAlpha = 6,
}

/// <summary>
/// Direct2D's blend description. No caller uses it; declared for the same reason as
/// <see cref="Blend"/> (it clashes with <c>Vortice.Direct3D11.BlendDescription</c>).
/// </summary>
public struct BlendDescription
{
    public Blend SourceBlend;
    public Blend DestinationBlend;
}

// ---------------------------------------------------------------------------------------------
// Structures
// ---------------------------------------------------------------------------------------------

public struct GradientStop
{
    public float Position;
    public Color4 Color;
}

public struct LinearGradientBrushProperties
{
    public Vector2 StartPoint;
    public Vector2 EndPoint;
}

public struct RadialGradientBrushProperties
{
    public Vector2 Center;
    public float RadiusX;
    public float RadiusY;
}

public struct Ellipse
{
    public Vector2 Point;
    public float RadiusX;
    public float RadiusY;

    public Ellipse(Vector2 point, float radiusX, float radiusY)
    {
        Point = point;
        RadiusX = radiusX;
        RadiusY = radiusY;
    }
}

/// <summary>The result of <see cref="ID2D1Bitmap1.Map"/>: the row pitch and the first byte.</summary>
public struct MappedRectangle
{
    public uint Pitch;
    public IntPtr Bits;
}

public class BitmapProperties1
{
    public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
    {
        PixelFormat = pixelFormat;
        DpiX = dpiX;
        DpiY = dpiY;
        BitmapOptions = bitmapOptions;
    }

    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public BitmapOptions BitmapOptions;
}

// ---------------------------------------------------------------------------------------------
// Factory and device
// ---------------------------------------------------------------------------------------------

public class ID2D1Factory : StubComObject
{
    internal ID2D1Factory()
    {
    }
}

public class ID2D1Factory1 : ID2D1Factory
{
    internal ID2D1Factory1()
    {
    }

    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new();
}

public class ID2D1Resource : StubComObject
{
    internal ID2D1Resource()
    {
    }
}

public class ID2D1Device : ID2D1Resource
{
    internal ID2D1Device()
    {
    }

    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options = DeviceContextOptions.None) => new();
}

// ---------------------------------------------------------------------------------------------
// Images, bitmaps, brushes
// ---------------------------------------------------------------------------------------------

public class ID2D1Image : ID2D1Resource
{
    internal ID2D1Image()
    {
    }
}

public class ID2D1Bitmap : ID2D1Image
{
    internal ID2D1Bitmap(SizeI pixelSize)
    {
        StubPixelSize = pixelSize;
    }

    /// <summary>Size given at creation; zero for a bitmap wrapping a DXGI surface.</summary>
    internal SizeI StubPixelSize { get; }

    /// <summary>Copies nothing: the stand-in holds no pixels to copy.</summary>
    public void CopyFromBitmap(ID2D1Bitmap bitmap)
    {
    }
}

public class ID2D1Bitmap1 : ID2D1Bitmap
{
    private IntPtr _mapped;

    internal ID2D1Bitmap1(SizeI pixelSize) : base(pixelSize)
    {
    }

    /// <summary>
    /// Maps the bitmap: gives zeroed memory of 4 bytes per pixel (nothing was drawn), or a null
    /// pointer for a bitmap of unknown size. Released by <see cref="Unmap"/>.
    /// </summary>
    public MappedRectangle Map(MapOptions options)
    {
        FreeMapped();
        int width = Math.Max(0, StubPixelSize.Width);
        int height = Math.Max(0, StubPixelSize.Height);
        uint pitch = (uint)width * 4;
        nuint bytes = (nuint)pitch * (nuint)height;
        if (bytes > 0)
        {
            unsafe
            {
                _mapped = (IntPtr)NativeMemory.AllocZeroed(bytes);
            }
        }
        return new MappedRectangle { Pitch = _mapped == IntPtr.Zero ? 0 : pitch, Bits = _mapped };
    }

    public void Unmap() => FreeMapped();

    private protected override void DisposeCore() => FreeMapped();

    private void FreeMapped()
    {
        if (_mapped == IntPtr.Zero)
        {
            return;
        }
        unsafe
        {
            NativeMemory.Free((void*)_mapped);
        }
        _mapped = IntPtr.Zero;
    }
}

public class ID2D1Brush : ID2D1Resource
{
    internal ID2D1Brush()
    {
    }
}

public class ID2D1SolidColorBrush : ID2D1Brush
{
    internal ID2D1SolidColorBrush()
    {
    }
}

public class ID2D1LinearGradientBrush : ID2D1Brush
{
    internal ID2D1LinearGradientBrush()
    {
    }
}

public class ID2D1RadialGradientBrush : ID2D1Brush
{
    internal ID2D1RadialGradientBrush()
    {
    }
}

public class ID2D1GradientStopCollection : ID2D1Resource
{
    internal ID2D1GradientStopCollection()
    {
    }
}

// ---------------------------------------------------------------------------------------------
// Effects (the concrete effects live in Vortice.Direct2D1.Effects)
// ---------------------------------------------------------------------------------------------

public class ID2D1Properties : StubComObject
{
    internal ID2D1Properties()
    {
    }
}

public class ID2D1Effect : ID2D1Properties
{
    internal ID2D1Effect()
    {
    }

    /// <summary>Accepts the input; the stand-in never renders it.</summary>
    public void SetInput(uint index, ID2D1Image? input, bool invalidate = true)
    {
    }
}

// ---------------------------------------------------------------------------------------------
// Render target and device context
// ---------------------------------------------------------------------------------------------

public class ID2D1RenderTarget : ID2D1Resource
{
    internal ID2D1RenderTarget()
    {
    }

    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    public void BeginDraw()
    {
    }

    public Result EndDraw() => Result.Ok;

    public void Clear(Color4? clearColor)
    {
    }

    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => new();

    public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] gradientStops) => new();

    public ID2D1LinearGradientBrush CreateLinearGradientBrush(
        LinearGradientBrushProperties linearGradientBrushProperties,
        ID2D1GradientStopCollection gradientStopCollection) => new();

    public ID2D1RadialGradientBrush CreateRadialGradientBrush(
        RadialGradientBrushProperties radialGradientBrushProperties,
        ID2D1GradientStopCollection gradientStopCollection) => new();

    public void FillRectangle(RawRectF rect, ID2D1Brush brush)
    {
    }

    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush)
    {
    }

    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth = 1.0f)
    {
    }

    public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth = 1.0f)
    {
    }

    public void DrawText(string text, DirectWrite.IDWriteTextFormat textFormat, Rect layoutRect,
        ID2D1Brush defaultFillBrush)
    {
    }

    public void DrawTextLayout(Vector2 origin, DirectWrite.IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush)
    {
    }

    public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode)
    {
    }

    public void PopAxisAlignedClip()
    {
    }
}

public class ID2D1DeviceContext : ID2D1RenderTarget
{
    internal ID2D1DeviceContext()
    {
    }

    /// <summary>The image drawing goes to; may be set to null to release it.</summary>
    public ID2D1Image? Target { get; set; }

    public PrimitiveBlend PrimitiveBlend { get; set; } = PrimitiveBlend.SourceOver;

    /// <summary>Creates a bitmap of the given size (the source data is not read).</summary>
    public ID2D1Bitmap1 CreateBitmap(SizeI size, IntPtr sourceData, uint pitch, BitmapProperties1 bitmapProperties)
        => new(size);

    /// <summary>Wraps a DXGI surface; the stand-in bitmap does not know its size.</summary>
    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1? bitmapProperties)
        => new(default);

    public void DrawImage(ID2D1Effect effect, InterpolationMode interpolationMode = InterpolationMode.Linear,
        CompositeMode compositeMode = CompositeMode.SourceOver)
    {
    }
}
