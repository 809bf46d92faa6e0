/*
 * Writes PDFs from page specs over two small JPEGs and reads the output back as text to check the
 * page tree, the A4 media boxes, the cross-reference offsets, the embedded image dictionaries and
 * one invisible text run. It also checks that a file that is not a JPEG throws before the PDF
 * exists, and how PdfPagePlacement.ContentBounds sizes a picture from its stated density, from the
 * page's fallback, or from the sheet width.
 */
using System.Text;
using System.Text.RegularExpressions;
using FenbeTia.Scanning;

namespace FenbeTia.Tests;

public class PdfDocumentTests
{
    /// <summary>
    /// Color is 60 × 80 px RGB and states 300 dpi; Gray is 50 × 40 px grayscale with no density;
    /// the assertions below rely on these sizes.
    /// </summary>
    static readonly string Color = Path.Combine(AppContext.BaseDirectory, "data", "color-300dpi.jpg");
    static readonly string Gray = Path.Combine(AppContext.BaseDirectory, "data", "gray-nodpi.jpg");

    // Built as ScanViewModel.ToSpec builds it from a DocumentPage fresh from AddPage.
    static PdfPageSpec Spec(string path, int fallbackDpi, int quarterTurns = 0, IReadOnlyList<PdfTextRun>? text = null)
    {
        // The crop covers the whole picture and the frame is 1 × 1 at zoom 1, so the page shows
        // the picture unchanged; with a fallback of 0, the picture is fitted to the sheet.
        var picture = JpegPicture.Read(path);
        return new PdfPageSpec
        {
            JpegPath = path,
            CropWidth = picture.Width,
            CropHeight = picture.Height,
            QuarterTurns = quarterTurns,
            FrameWidth = 1,
            FrameHeight = 1,
            Zoom = 1,
            FallbackDpiX = fallbackDpi,
            FallbackDpiY = fallbackDpi,
            Text = text ?? [],
        };
    }

    static string TempPdf() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");

    [Fact]
    public void WritesTwoPageDocumentThatReadersCanFollow()
    {
        var runs = new[] { new PdfTextRun { Text = "Été (œuvre) d’un élève à 5 €", X = 72, Baseline = 700, Size = 12 } };
        var path = TempPdf();
        PdfDocumentWriter.Write(path, [Spec(Color, 300, text: runs), Spec(Gray, 200, quarterTurns: 1)]);

        var bytes = File.ReadAllBytes(path);
        // Latin-1 maps each byte to one character, so the string indices below equal the byte
        // offsets in the cross-reference table.
        var pdf = Encoding.Latin1.GetString(bytes);
        Assert.Contains("/Type /Pages /Count 2 /Kids [4 0 R 7 0 R]", pdf);
        Assert.Contains("/MediaBox [0 0 595.276 841.89]", pdf);
        // The quarter-turned second page gets A4 on its side: 210 mm and 297 mm at 72 pt per 25.4
        // mm give 595.276 and 841.89 pt.
        Assert.Contains("/MediaBox [0 0 841.89 595.276]", pdf);

        // Every cross-reference entry points at the start of its object.
        var xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
        // "0 10" covers objects 0 to 9; object 0 heads the free list, which leaves the nine in-use
        // entries counted next.
        Assert.StartsWith("xref\n0 10\n", pdf[xref..]);
        var entries = Regex.Matches(pdf[xref..], @"(\d{10}) 00000 n ");
        Assert.Equal(9, entries.Count);
        for (var number = 1; number <= 9; number++)
            Assert.StartsWith($"{number} 0 obj\n", pdf[int.Parse(entries[number - 1].Groups[1].Value)..]);

        var images = Regex.Matches(pdf, @"/Width (\d+) /Height (\d+) /ColorSpace /(\w+) /BitsPerComponent 8 /Filter /DCTDecode /Length (\d+)");
        // /Length equals the file size, so each JPEG is embedded unchanged under DCTDecode.
        Assert.Equal(["60", "80", "DeviceRGB", new FileInfo(Color).Length.ToString()], images[0].Groups.Values.Skip(1).Select(group => group.Value));
        Assert.Equal(["50", "40", "DeviceGray", new FileInfo(Gray).Length.ToString()], images[1].Groups.Values.Skip(1).Select(group => group.Value));

        // Text rendering mode 3 neither fills nor strokes, so the run can be searched but is not
        // seen.
        Assert.Contains(@"3 Tr", pdf);
        // The text is in Windows-1252 codes written in octal, such as É as \311 and € as \200, and
        // its parentheses are escaped with backslashes.
        Assert.Contains(@"(\311t\351 \(\234uvre\) d\222un \351l\350ve \340 5 \200) Tj", pdf);
        Assert.Single(Regex.Matches(pdf, @"\) Tj"));
    }

    [Fact]
    public void BadJpegFailsBeforeAnyPdfIsCreated()
    {
        var notJpeg = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
        File.WriteAllText(notJpeg, "pas une image");
        var path = TempPdf();

        var error = Assert.Throws<InvalidOperationException>(() =>
            PdfDocumentWriter.Write(path, [Spec(Color, 300), new PdfPageSpec { JpegPath = notJpeg }]));
        Assert.Contains(Path.GetFileName(notJpeg), error.Message);
        // No file is written when any page fails to read.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ContentBoundsTakeTheJpegResolutionThenTheFallbackThenFitTheSheet()
    {
        // 60 × 80 px at the JFIF 300 dpi: 14.4 × 19.2 pt, centred; the fallback is not used.
        var stated = PdfPagePlacement.ContentBounds(JpegPicture.Read(Color), Spec(Color, 100));
        Assert.Equal(14.4, stated.Width, 6);
        Assert.Equal(19.2, stated.Height, 6);
        Assert.Equal((595.2756 - 14.4) / 2, stated.X, 3);

        // No density in the file: the page's fallback of 150 dpi gives 24 × 19.2 pt.
        var gray = JpegPicture.Read(Gray);
        var fallback = PdfPagePlacement.ContentBounds(gray, Spec(Gray, 150));
        Assert.Equal(24, fallback.Width, 6);
        Assert.Equal(19.2, fallback.Height, 6);

        // Neither: the 50 × 40 picture fills the sheet width, keeping its ratio.
        var fitted = PdfPagePlacement.ContentBounds(gray, Spec(Gray, 0));
        Assert.Equal(595.2756, fitted.Width, 3);
        Assert.Equal(595.2756 * 40 / 50, fitted.Height, 3);
        Assert.Equal(0, fitted.X, 6);
    }
}
