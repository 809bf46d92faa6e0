namespace FenbeTia.Scanning;

/// <summary>La feuille A4 (210 × 297 mm), en points PDF et en unités d'écran.</summary>
public static class IsoA4
{
    private const double WidthMm = 210;
    private const double HeightMm = 297;

    /// <summary>A4 in PDF points (72 per inch): 595.28 × 841.89, swapped in landscape.</summary>
    public static (double Width, double Height) Points(bool landscape) => Sheet(landscape, 72);

    /// <summary>A4 in screen units (96 per inch): 793.7 × 1122.5, swapped in landscape.</summary>
    public static (double W, double H) SheetPixels(bool landscape) => Sheet(landscape, 96);

    /// <summary>
    /// The picture's physical size in screen units. A missing resolution copies the other axis;
    /// with neither, the picture is fitted uniformly into the portrait sheet, as
    /// PdfPagePlacement.ContentBounds does in points.
    /// </summary>
    public static (double Width, double Height) ImageDisplay(int pixelWidth, int pixelHeight, int dpiX, int dpiY)
    {
        if (dpiX <= 0) dpiX = dpiY;
        if (dpiY <= 0) dpiY = dpiX;
        if (dpiX > 0 && dpiY > 0)
            return (pixelWidth * 96.0 / dpiX, pixelHeight * 96.0 / dpiY);

        var (sheetWidth, sheetHeight) = SheetPixels(false);
        var width = Math.Max(1, pixelWidth);
        var height = Math.Max(1, pixelHeight);
        var ratio = Math.Min(sheetWidth / width, sheetHeight / height);
        return (width * ratio, height * ratio);
    }

    private static (double, double) Sheet(bool landscape, double unitsPerInch)
    {
        var width = WidthMm / 25.4 * unitsPerInch;
        var height = HeightMm / 25.4 * unitsPerInch;
        return landscape ? (height, width) : (width, height);
    }
}
