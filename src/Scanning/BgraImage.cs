namespace FenbeTia.Scanning;

/// <summary>
/// Rotations d'une image BGRA (4 octets par pixel), au pixel le plus proche, la surface découverte
/// en blanc : les jumelles en couleur des masques d'encre de <see cref="PageSkew"/>.
/// </summary>
public static class BgraImage
{
    /// <summary>
    /// The BGRA twin of PageSkew.RotateInView: the same size, turned about the centre. Returns the
    /// input itself under 0.05 degrees or for a buffer too small.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) RotateInView(byte[] pixels, int width, int height, double degreesClockwise)
    {
        if (Math.Abs(degreesClockwise) < .05 || width < 1 || height < 1 || pixels.Length < width * height * 4)
            return (pixels, width, height);
        return Resample(pixels, width, height, width, height,
            (x, y) => PageSkew.UnmapView(x, y, width, height, degreesClockwise));
    }

    /// <summary>
    /// Turned into PageSkew.Bounds so that nothing is cut, each output pixel taken through
    /// PageSkew.Unmap. Returns the input itself under 0.05 degrees or for a buffer too small.
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) RotateForReading(byte[] pixels, int width, int height, double degreesClockwise)
    {
        if (Math.Abs(degreesClockwise) < .05 || width < 1 || height < 1 || pixels.Length < width * height * 4)
            return (pixels, width, height);
        var (outputWidth, outputHeight) = PageSkew.Bounds(width, height, degreesClockwise);
        return Resample(pixels, width, height, outputWidth, outputHeight,
            (x, y) => PageSkew.Unmap(x, y, width, height, degreesClockwise));
    }

    private static (byte[] Pixels, int Width, int Height) Resample(byte[] pixels, int width, int height,
        int outputWidth, int outputHeight, Func<double, double, (double X, double Y)> source)
    {
        var result = new byte[outputWidth * outputHeight * 4];
        // Output pixels whose source falls outside the picture stay opaque white.
        Array.Fill(result, (byte)255);
        for (var y = 0; y < outputHeight; y++)
        {
            for (var x = 0; x < outputWidth; x++)
            {
                var (sourceX, sourceY) = source(x, y);
                var u = (int)Math.Round(sourceX);
                var v = (int)Math.Round(sourceY);
                if ((uint)u < (uint)width && (uint)v < (uint)height)
                    Array.Copy(pixels, (v * width + u) * 4, result, (y * outputWidth + x) * 4, 4);
            }
        }
        return (result, outputWidth, outputHeight);
    }
}
