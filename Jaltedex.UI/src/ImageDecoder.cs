using System.IO;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Jaltedex.UI;

internal static class ImageDecoder
{
    /// <summary>
    /// Decodes an image file to tightly-packed premultiplied-BGRA8 pixels via WIC
    /// (<see cref="BitmapDecoder"/>). Returns the pixel width, height and the byte[width*height*4]
    /// buffer. Throws if the file can't be decoded.
    /// </summary>
    public static async Task<(int Width, int Height, byte[] Bgra8)> DecodeBgra8Async(string path)
    {
        // The file stream is opened read-only and both streams are disposed when the method
        // returns, after the pixels have been detached.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
        using IRandomAccessStream ras = stream.AsRandomAccessStream();

        var decoder = await BitmapDecoder.CreateAsync(ras);
        // Pixels come out exactly as stored, with no EXIF rotation and no colour management. For
        // example, a 1920x1080 image yields 8,294,400 bytes.
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        // The returned buffer is owned by the caller.
        byte[] bytes = pixelData.DetachPixelData();
        return ((int)decoder.PixelWidth, (int)decoder.PixelHeight, bytes);
    }
}
