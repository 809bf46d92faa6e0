namespace FenbeTia.Services;

using System.Runtime.InteropServices.WindowsRuntime;

using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

using FenbeTia.Scanning;

/// <summary>Pixels BGRA d'une page pour l'aperçu et la lecture, et leur image à l'écran.</summary>
public static class PagePreview
{
    /// <summary>The decoded page never exceeds this edge, in pixels (as PageDeskew's preview).</summary>
    private const int MaxEdge = 2800;

    /// <summary>The page's BGRA pixels, scaled down to at most 2800 on the long side.</summary>
    public static async Task<(byte[] Pixels, int Width, int Height)> DecodeAsync(string path, int pixelWidth, int pixelHeight)
    {
        await using var fileStream = File.OpenRead(path);
        using var stream = fileStream.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var scale = Math.Min(1d, MaxEdge / (double)Math.Max(1, Math.Max(pixelWidth, pixelHeight)));
        var width = Math.Max(1, (int)Math.Round(pixelWidth * scale));
        var height = Math.Max(1, (int)Math.Round(pixelHeight * scale));
        var pixelData = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform
            {
                ScaledWidth = (uint)width,
                ScaledHeight = (uint)height,
                InterpolationMode = BitmapInterpolationMode.Fant,
            },
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        return (pixelData.DetachPixelData(), width, height);
    }

    /// <summary>A WinUI image of premultiplied BGRA pixels.</summary>
    public static async Task<ImageSource> ToImageAsync(byte[] pixels, int width, int height)
    {
        var bitmap = SoftwareBitmap.CreateCopyFromBuffer(
            pixels.AsBuffer(), BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        var source = new SoftwareBitmapSource();
        await source.SetBitmapAsync(bitmap);
        return source;
    }

    /// <summary>
    /// Turns clockwise by quarter turns (as PageSkew.RotateQuarter and PdfPagePlacement), then by
    /// the fine skew with BgraImage.RotateForReading. Free of WinRT.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) Orient(byte[] pixels, int width, int height, int turns, double skewDegrees = 0)
    {
        turns &= 3;
        var (outputWidth, outputHeight) = (turns & 1) == 1 ? (height, width) : (width, height);
        var turned = pixels;
        if (turns != 0)
        {
            turned = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var (u, v) = turns switch
                    {
                        1 => (height - 1 - y, x),
                        2 => (width - 1 - x, height - 1 - y),
                        _ => (y, width - 1 - x),
                    };
                    Array.Copy(pixels, (y * width + x) * 4, turned, (v * outputWidth + u) * 4, 4);
                }
            }
        }

        return skewDegrees == 0
            ? (turned, outputWidth, outputHeight)
            : BgraImage.RotateForReading(turned, outputWidth, outputHeight, skewDegrees);
    }
}
