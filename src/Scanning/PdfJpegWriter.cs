namespace FenbeTia.Scanning;

/// <summary>
/// PDF d'une page contenant un JPEG tel quel, sans réencodage.
/// </summary>
public static class PdfJpegWriter
{
    /// <summary>
    /// Used when the JPEG itself may not state its resolution; PdfPagePlacement then uses the
    /// fallback values.
    /// </summary>
    public static void Write(string jpegPath, string pdfPath, int fallbackDpiX,
        int fallbackDpiY) => PdfDocumentWriter.Write(pdfPath, new[]
        {
            new PdfPageSpec
            {
                JpegPath = jpegPath,
                FallbackDpiX = fallbackDpiX,
                FallbackDpiY = fallbackDpiY
            }
        });
}
