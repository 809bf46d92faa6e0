/*
 * Builds a multipage PDF 1.4 file in which each page shows one JPEG, copied unchanged as a
 * DCTDecode image, with optional invisible text placed over it. Write first reads every picture
 * and computes each placement, then streams the catalog, the page tree and a shared font, then
 * three objects per page. It records each object's byte offset as it writes, and those offsets
 * feed the cross-reference table and trailer written last. Content builds each page's drawing
 * commands and hands the image transform to AppendImage.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace FenbeTia.Scanning;

public static class PdfDocumentWriter
{
    /// <summary>Écrit un document PDF multipage à partir de pages JPEG.</summary>
    public static void Write(string pdfPath, IReadOnlyList<PdfPageSpec> pages)
    {
        // An empty list throws before any output file is created.
        if (pages.Count == 0)
            throw new InvalidOperationException("Le document ne contient aucune page.");

        // Pictures and placements are all computed before the FileStream opens, so a throwing read
        // leaves no partial PDF behind.
        var pictures = pages.Select(page => JpegPicture.Read(page.JpegPath)).ToArray();
        var placements = new PdfImagePlacement[pages.Count];
        for (var i = 0; i < pages.Count; i++)
            placements[i] = PdfPagePlacement.Place(pictures[i], pages[i]);

        // Objects 1 to 3 are the catalog, the page tree and the font, and each page adds three
        // more. For two pages that gives 9 objects.
        var objectCount = 3 + pages.Count * 3;
        // The array is indexed by object number, so slot 0 (the free xref entry) stays unused.
        var offsets = new long[objectCount + 1];
        using var output = new FileStream(
            pdfPath, FileMode.Create, FileAccess.Write, FileShare.Read);

        WriteAscii(output, "%PDF-1.4\n%\n");

        offsets[1] = output.Position;
        WriteAscii(output, "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        offsets[2] = output.Position;
        WriteAscii(output,
            "2 0 obj\n<< /Type /Pages /Count " +
            pages.Count.ToString(CultureInfo.InvariantCulture) + " /Kids [");
        // For two pages the Kids array reads "4 0 R 7 0 R".
        for (var index = 0; index < pages.Count; index++)
        {
            if (index > 0) WriteAscii(output, " ");
            WriteAscii(output,
                PageObject(index).ToString(CultureInfo.InvariantCulture) + " 0 R");
        }
        WriteAscii(output, "] >>\nendobj\n");

        offsets[3] = output.Position;
        WriteAscii(output,
            "3 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica " +
            "/Encoding /WinAnsiEncoding >>\nendobj\n");

        for (var index = 0; index < pages.Count; index++)
        {
            var pageObject = PageObject(index);
            var contentObject = pageObject + 1;
            var imageObject = pageObject + 2;
            var picture = pictures[index];
            var placement = placements[index];
            var colorSpace = picture.Components == 1 ? "/DeviceGray" : "/DeviceRGB";
            // The content is built before writing so that its byte count can go into /Length.
            var content = Content(placement, pages[index]);

            offsets[pageObject] = output.Position;
            // The resource names /Im and /F1 must match the names used in the content stream.
            WriteAscii(output,
                pageObject.ToString(CultureInfo.InvariantCulture) + " 0 obj\n" +
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " +
                Format(placement.PageWidth) + " " + Format(placement.PageHeight) +
                "] /Resources << /XObject << /Im " +
                imageObject.ToString(CultureInfo.InvariantCulture) +
                " 0 R >> /Font << /F1 3 0 R >> >> /Contents " +
                contentObject.ToString(CultureInfo.InvariantCulture) +
                " 0 R >>\nendobj\n");

            offsets[contentObject] = output.Position;
            WriteAscii(output,
                contentObject.ToString(CultureInfo.InvariantCulture) +
                " 0 obj\n<< /Length " +
                content.Length.ToString(CultureInfo.InvariantCulture) +
                " >>\nstream\n");
            output.Write(content);
            WriteAscii(output, "\nendstream\nendobj\n");

            // The file size is the image stream's /Length because the bytes are copied verbatim
            // below.
            var jpegLength = new FileInfo(pages[index].JpegPath).Length;
            offsets[imageObject] = output.Position;
            WriteAscii(output,
                imageObject.ToString(CultureInfo.InvariantCulture) +
                " 0 obj\n<< /Type /XObject /Subtype /Image /Width " +
                picture.Width.ToString(CultureInfo.InvariantCulture) +
                " /Height " +
                picture.Height.ToString(CultureInfo.InvariantCulture) +
                " /ColorSpace " + colorSpace + " /BitsPerComponent 8" +
                " /Filter /DCTDecode /Length " +
                jpegLength.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n");
            using (var jpeg = File.OpenRead(pages[index].JpegPath))
                jpeg.CopyTo(output);
            WriteAscii(output, "\nendstream\nendobj\n");
        }

        // The xref position is taken before writing it, so startxref points at the "xref" keyword.
        var xrefOffset = output.Position;
        WriteAscii(output,
            "xref\n0 " + (objectCount + 1).ToString(CultureInfo.InvariantCulture) +
            "\n0000000000 65535 f \n");
        for (var objectNumber = 1; objectNumber <= objectCount; objectNumber++)
        {
            // Each entry is exactly 20 bytes: a 10-digit offset, a space, "00000", " n" and " \n",
            // as the xref format requires.
            WriteAscii(output,
                offsets[objectNumber].ToString("D10", CultureInfo.InvariantCulture) +
                " 00000 n \n");
        }
        WriteAscii(output,
            "trailer\n<< /Size " +
            (objectCount + 1).ToString(CultureInfo.InvariantCulture) +
            " /Root 1 0 R >>\nstartxref\n" +
            xrefOffset.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
    }

    /// <summary>
    /// Page i uses objects 4+3i, 5+3i and 6+3i. For example, index 2 gives page 10, content 11 and
    /// image 12.
    /// </summary>
    private static int PageObject(int index) => 4 + index * 3;

    private static byte[] Content(PdfImagePlacement placement, PdfPageSpec page)
    {
        var runs = page.Text;
        // A zoom below 0.05, including the default 0, is treated as 1.
        var zoom = page.Zoom < 0.05 ? 1.0 : page.Zoom;
        // Décalage de l'image, en fraction de la page, converti en points.
        var shiftX = page.ImageOffsetX * placement.PageWidth;
        // The sign is flipped because PDF y grows upward, so a positive ImageOffsetY moves the
        // image down. For example, 0.1 on a page 800 points high gives -80.
        var shiftY = -page.ImageOffsetY * placement.PageHeight;

        var builder = new StringBuilder();
        // L'image est dessinée en clippant à la page.
        AppendImage(builder, placement, null, 0, zoom, double.NaN, double.NaN,
            shiftX, shiftY);

        // Le texte reconnu est posé, invisible (mode 3), par-dessus l'image.
        if (runs.Count > 0)
        {
            // Text render mode 3 draws nothing visible but keeps the text selectable and
            // searchable over the image.
            builder.Append("BT\n3 Tr\n");
            foreach (var run in runs)
            {
                // Blank runs and runs with a non-positive size are skipped.
                if (string.IsNullOrWhiteSpace(run.Text) || run.Size <= 0) continue;
                builder.Append("/F1 ").Append(Format(run.Size)).Append(" Tf\n");
                // Tm sets an absolute text matrix, so each run is placed independently. Runs
                // follow the image offset but not its zoom.
                builder.Append("1 0 0 1 ")
                    .Append(Format(run.X + shiftX)).Append(' ')
                    .Append(Format(run.Baseline + shiftY)).Append(" Tm\n(");
                builder.Append(WinAnsi.Escape(run.Text)).Append(") Tj\n");
            }
            builder.Append("ET\n");
        }

        return Encoding.ASCII.GetBytes(builder.ToString());
    }

    private static void AppendImage(
        StringBuilder builder, PdfImagePlacement placement, PageFrame? frame,
        int turns, double zoom, double anchorX = double.NaN, double anchorY = double.NaN,
        double shiftX = 0, double shiftY = 0)
    {
        // q/Q wrap the clip and the cm so that neither carries over into the later text block.
        builder.Append("q\n");
        // With a frame, the clip becomes the frame's rectangle and a PdfSpin matrix is
        // concatenated first. NaN anchors fall back to the frame centre.
        if (frame is { } page)
        {
            var area = page.PdfRect(placement.PageWidth, placement.PageHeight);
            builder.Append(Format(area.X)).Append(' ').Append(Format(area.Y))
                .Append(' ').Append(Format(area.Width)).Append(' ')
                .Append(Format(area.Height)).Append(" re\nW\nn\n");

            var spinX = double.IsNaN(anchorX) ? page.Center.X : anchorX;
            var spinY = double.IsNaN(anchorY) ? page.Center.Y : anchorY;
            var matrix = page.PdfSpin(placement.PageWidth, placement.PageHeight,
                turns, zoom, spinX, spinY);
            builder.Append(Format(matrix.A)).Append(' ').Append(Format(matrix.B))
                .Append(' ').Append(Format(matrix.C)).Append(' ')
                .Append(Format(matrix.D)).Append(' ')
                .Append(Format(matrix.E + shiftX)).Append(' ')
                .Append(Format(matrix.F + shiftY)).Append(" cm\n");
        }
        else
        {
            // Aucune trame fournie : l'image seule, sans tourner.
            builder.Append("0 0 ").Append(Format(placement.PageWidth)).Append(' ')
                .Append(Format(placement.PageHeight)).Append(" re\nW\nn\n");
        }

        // Le zoom s'applique autour du centre de la page ; le décalage est
        // déjà en points.
        builder.Append(Format(placement.A * zoom)).Append(' ')
            .Append(Format(placement.B * zoom)).Append(' ')
            .Append(Format(placement.C * zoom)).Append(' ')
            .Append(Format(placement.D * zoom)).Append(' ');
        // The translation is zoomed about the page centre: E' = cx + (E - cx)·zoom + shift. For
        // example, with width 600, E 100 and zoom 2, E' is 300 + (100 - 300)·2 = -100.
        var originX = placement.PageWidth / 2.0;
        var originY = placement.PageHeight / 2.0;
        builder.Append(Format(originX + (placement.E - originX) * zoom + shiftX)).Append(' ')
            .Append(Format(originY + (placement.F - originY) * zoom + shiftY))
            .Append(" cm\n/Im Do\nQ\n");
    }

    private static void WriteAscii(Stream output, string text) =>
        output.Write(Encoding.ASCII.GetBytes(text));

    /// <summary>
    /// Numbers are written with at most three decimals and a '.' separator in any culture. For
    /// example, 1.23456 becomes "1.235".
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.###", CultureInfo.InvariantCulture);
}
