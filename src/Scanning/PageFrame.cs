namespace FenbeTia.Scanning;

/// <summary>
/// Cadre de la page, en fractions de la feuille, origine en haut à gauche.
/// </summary>
public readonly record struct PageFrame(double X, double Y, double Width, double Height)
{
    private const double MinimumSide = 0.01;

    /// <summary>
    /// Corners may come in any order (a negative width or height flips). The frame is clamped to
    /// the sheet and each side kept at least 0.01, as PageGeometry.Normalize keeps a crop at least
    /// one pixel.
    /// </summary>
    public static PageFrame Normalize(double x, double y, double width, double height)
    {
        var left = Math.Clamp(Math.Min(x, x + width), 0, 1 - MinimumSide);
        var top = Math.Clamp(Math.Min(y, y + height), 0, 1 - MinimumSide);
        var right = Math.Clamp(Math.Max(x, x + width), left + MinimumSide, 1);
        var bottom = Math.Clamp(Math.Max(y, y + height), top + MinimumSide, 1);
        return new PageFrame(left, top, right - left, bottom - top);
    }

    public bool IsFull =>
        Math.Abs(X) < 1e-6 && Math.Abs(Y) < 1e-6
        && Math.Abs(Width - 1) < 1e-6 && Math.Abs(Height - 1) < 1e-6;

    public (double X, double Y) Center => (X + Width / 2, Y + Height / 2);

    /// <summary>NaN, infinity and anything under 0.05 mean no zoom.</summary>
    public static double NormalizeZoom(double zoom) =>
        double.IsNaN(zoom) || double.IsInfinity(zoom) || zoom < 0.05 ? 1 : zoom;

    public bool ChangesPixels(int frameTurns, double zoom) =>
        !IsFull || (frameTurns & 3) != 0 || NormalizeZoom(zoom) != 1;

    /// <summary>
    /// The zoom, times, for odd turns, the factor that fits the turned content into the frame.
    /// </summary>
    public double ContentScale(double displayWidth, double displayHeight, int frameTurns, double zoom)
    {
        var scale = NormalizeZoom(zoom);
        if ((frameTurns & 1) == 0)
            return scale;
        var width = Width * displayWidth;
        var height = Height * displayHeight;
        return width <= 0 || height <= 0 ? scale : scale * Math.Min(width / height, height / width);
    }

    /// <summary>The frame in PDF points, origin bottom left: x, y, width, height.</summary>
    public (double X, double Y, double Width, double Height) PdfRect(double pageWidth, double pageHeight) =>
        (X * pageWidth, (1 - Y - Height) * pageHeight, Width * pageWidth, Height * pageHeight);

    /// <summary>
    /// The PDF matrix (a b c d e f) that turns by quarter turns clockwise as seen on the page and
    /// scales by the zoom, about (spinX, spinY) given in sheet fractions from the top left.
    /// </summary>
    public (double A, double B, double C, double D, double E, double F) PdfSpin(double pageWidth, double pageHeight,
        int turns, double zoom, double spinX, double spinY)
    {
        var scale = NormalizeZoom(zoom);
        // Exact quarter turns: a clockwise turn on the page is a negative angle in the Y-up space.
        var (cos, sin) = (turns & 3) switch
        {
            1 => (0.0, -1.0),
            2 => (-1.0, 0.0),
            3 => (0.0, 1.0),
            _ => (1.0, 0.0)
        };
        var a = cos * scale;
        var b = sin * scale;
        var c = -sin * scale;
        var d = cos * scale;
        var pivotX = spinX * pageWidth;
        var pivotY = (1 - spinY) * pageHeight;
        return (a, b, c, d, pivotX - (a * pivotX + c * pivotY), pivotY - (b * pivotX + d * pivotY));
    }
}
