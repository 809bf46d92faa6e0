namespace FenbeTia.Scanning;

public sealed class PdfTextRun
{
    public required string Text { get; init; }
    /// <summary>
    /// Text runs are laid out in page points, after the image has been placed.
    /// </summary>
    public double X { get; init; }       // origine du texte, pt, repère page
    public double Baseline { get; init; } // ligne de base, pt, repère page
    public double Size { get; init; }    // taille, pt
}

/// <summary>
/// Les paramètres d'une page : recadrage, orientation, inclinaison, plus le
/// cadre et la rotation de trame, le zoom, les décalages et le texte de la page.
/// </summary>
public sealed class PdfPageSpec
{
    public required string JpegPath { get; init; }
    public int CropX { get; init; }
    public int CropY { get; init; }
    public int CropWidth { get; init; }
    public int CropHeight { get; init; }
    public int QuarterTurns { get; init; }
    public double SkewDegrees { get; init; }
    public double FrameX { get; init; }
    public double FrameY { get; init; }
    public double FrameWidth { get; init; }
    public double FrameHeight { get; init; }
    public double Zoom { get; init; }
    public int FrameTurns { get; init; }
    public double ImageOffsetX { get; init; }
    public double ImageOffsetY { get; init; }
    /// <summary>
    /// NaN means no anchor, so any frame rotation turns around the frame centre.
    /// </summary>
    public double AnchorX { get; init; } = double.NaN;
    public double AnchorY { get; init; } = double.NaN;
    public IReadOnlyList<PdfTextRun> Text { get; init; } = Array.Empty<PdfTextRun>();
    public int FallbackDpiX { get; init; }
    public int FallbackDpiY { get; init; }
}

/// <summary>
/// Cadrage de l'image JPEG dans une page PDF.
/// </summary>
public static class PdfPagePlacement
{
    /// <summary>
    /// Zone occupée par l'image dans la page, en repère PDF (origine en bas à
    /// gauche).
    /// </summary>
    public readonly record struct ContentBox(
        double X, double Y, double Width, double Height);

    /// <summary>
    /// Transformation de l'image unitaire : recadrage, quarts de tour, mise à
    /// l'échelle dans la zone de contenu, puis inclinaison.
    /// </summary>
    public static PdfImagePlacement Place(JpegPicture picture, PdfPageSpec page)
    {
        // A crop size of zero or less means the full image on that axis.
        var cropWidth = page.CropWidth > 0 ? page.CropWidth : picture.Width;
        var cropHeight = page.CropHeight > 0 ? page.CropHeight : picture.Height;
        var left = Math.Clamp(page.CropX, 0, Math.Max(0, picture.Width - 1));
        var top = Math.Clamp(page.CropY, 0, Math.Max(0, picture.Height - 1));
        // The crop is clamped so it never leaves the image and never drops below one pixel, which
        // also keeps the scale divisions below away from zero.
        cropWidth = Math.Clamp(cropWidth, 1, picture.Width - left);
        cropHeight = Math.Clamp(cropHeight, 1, picture.Height - top);
        // Negative turns are brought into 0..3, so -1 gives 3.
        var turns = ((page.QuarterTurns % 4) + 4) % 4;
        // A sheet with odd turns is landscape A4.
        var (pageWidth, pageHeight) = IsoA4.Points((turns & 1) == 1);
        var box = ContentBounds(picture, page);
        var outputWidth = turns % 2 == 0 ? cropWidth : cropHeight;
        var pagePixelHeight = turns % 2 == 0 ? cropHeight : cropWidth;
        var pageScaleX = box.Width / outputWidth;
        var pageScaleY = box.Height / pagePixelHeight;

        // Point de l'image unitaire (0..1, repère PDF) vers la page, en points.
        (double X, double Y) Map(double unitX, double unitY)
        {
            var sourceX = unitX * picture.Width;
            // The unit image has Y pointing up while the pixel rows go down, hence the flip.
            var sourceY = (1 - unitY) * picture.Height;
            var cx = sourceX - left;
            var cy = sourceY - top;
            var (x, y) = turns switch
            {
                1 => (cropHeight - cy, cx),
                2 => (cropWidth - cx, cropHeight - cy),
                3 => (cy, cropWidth - cx),
                _ => (cx, cy)
            };
            // The page Y is flipped back, as the rotated pixel coordinates still grow downward.
            return (box.X + x * pageScaleX, box.Y + (pagePixelHeight - y) * pageScaleY);
        }

        // The three mapped corners give the matrix: A and B from the unit X edge, C and D from the
        // unit Y edge, E and F from the origin.
        var origin = Map(0, 0);
        var right = Map(1, 0);
        var up = Map(0, 1);
        var raw = new PdfImagePlacement(
            pageWidth, pageHeight,
            right.X - origin.X, right.Y - origin.Y,
            up.X - origin.X, up.Y - origin.Y,
            origin.X, origin.Y);

        // A skew under 0.05 degrees is ignored.
        return Math.Abs(page.SkewDegrees) < 0.05
            ? raw
            : Fit(raw, -page.SkewDegrees);
    }

    /// <summary>
    /// Zone de contenu, sous les mêmes règles de recadrage que
    /// <see cref="Place"/> : taille d'après la résolution, sinon ajustée à la
    /// feuille, et centrée.
    /// </summary>
    public static ContentBox ContentBounds(JpegPicture picture, PdfPageSpec page)
    {
        // These steps must stay the same as in Place, or the box would not match the crop that
        // Place maps.
        var cropWidth = page.CropWidth > 0 ? page.CropWidth : picture.Width;
        var cropHeight = page.CropHeight > 0 ? page.CropHeight : picture.Height;
        var left = Math.Clamp(page.CropX, 0, Math.Max(0, picture.Width - 1));
        var top = Math.Clamp(page.CropY, 0, Math.Max(0, picture.Height - 1));
        cropWidth = Math.Clamp(cropWidth, 1, picture.Width - left);
        cropHeight = Math.Clamp(cropHeight, 1, picture.Height - top);

        var dpiX = picture.DpiX ?? page.FallbackDpiX;
        var dpiY = picture.DpiY ?? page.FallbackDpiY;
        // If only one axis has a resolution, the other copies it; if neither has one, the sheet
        // fit below is used.
        if (dpiX <= 0) dpiX = dpiY;
        if (dpiY <= 0) dpiY = dpiX;

        var turns = ((page.QuarterTurns % 4) + 4) % 4;
        var (pageWidth, pageHeight) = IsoA4.Points((turns & 1) == 1);
        double boxWidth;
        double boxHeight;
        if (dpiX > 0 && dpiY > 0)
        {
            // Taille physique, d'après la résolution de chaque axe.
            var scaleX = 72.0 / dpiX;
            var scaleY = 72.0 / dpiY;
            // With odd turns the axes swap, so each output axis uses the resolution of its source
            // axis.
            var pointX = turns % 2 == 0 ? scaleX : scaleY;
            var pointY = turns % 2 == 0 ? scaleY : scaleX;
            boxWidth = (turns % 2 == 0 ? cropWidth : cropHeight) * pointX;
            boxHeight = (turns % 2 == 0 ? cropHeight : cropWidth) * pointY;
        }
        else
        {
            // DPI absent : l'image tient uniformément dans la feuille.
            var outWidth = turns % 2 == 0 ? cropWidth : cropHeight;
            var outHeight = turns % 2 == 0 ? cropHeight : cropWidth;
            // The image is scaled uniformly to fit: a 2480×3508 image on a 595×842 pt sheet gives
            // a ratio of about 0.24.
            var ratio = Math.Min(pageWidth / outWidth, pageHeight / outHeight);
            boxWidth = outWidth * ratio;
            boxHeight = outHeight * ratio;
        }

        // The box is centered and may overflow the sheet when the resolution gives a larger size;
        // the negative origin then shows this.
        return new ContentBox(
            (pageWidth - boxWidth) / 2.0,
            (pageHeight - boxHeight) / 2.0,
            boxWidth, boxHeight);
    }

    /// <summary>
    /// Tourne la transformation autour du centre de la page.
    /// </summary>
    private static PdfImagePlacement Fit(PdfImagePlacement raw, double degreesClockwise)
    {
        var radians = degreesClockwise * Math.PI / 180.0;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        var cx = raw.PageWidth / 2.0;
        var cy = raw.PageHeight / 2.0;

        (double X, double Y) Map(double x, double y)
        {
            var dx = x - cx;
            var dy = y - cy;
            // A standard rotation about the page centre; a positive angle turns counterclockwise
            // in the Y-up PDF space.
            return (cx + dx * cos - dy * sin, cy + dx * sin + dy * cos);
        }

        var origin = Map(raw.E, raw.F);
        var right = Map(raw.A + raw.E, raw.B + raw.F);
        var up = Map(raw.C + raw.E, raw.D + raw.F);
        return new PdfImagePlacement(
            raw.PageWidth, raw.PageHeight,
            right.X - origin.X, right.Y - origin.Y,
            up.X - origin.X, up.Y - origin.Y,
            origin.X, origin.Y);
    }
}
