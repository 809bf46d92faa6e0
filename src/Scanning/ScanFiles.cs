namespace FenbeTia.Scanning;

public static class ScanFormats
{
    public static ScanFormat PdfFormat { get; } = new() { Id = "application/pdf", Label = "PDF", Extension = ".pdf" };

    /// <summary>The formats of the Brother port: the JPEG it sends, and what is derived from it.</summary>
    public static IReadOnlyList<ScanFormat> Brother { get; } =
    [
        new ScanFormat { Id = "image/jpeg", Label = "JPEG", Extension = ".jpg" },
        PdfFormat,
    ];

    public static bool IsDerived(string? formatId) =>
        formatId != "image/jpeg" && Brother.Any(format => format.Id == formatId);
}

public static class ScanFileNames
{
    private static readonly object Gate = new();
    private static DateTime _last;

    /// <summary>
    /// "apercu-" or "scan-", the local time to the millisecond, then the extension. Two calls in
    /// the same millisecond take the next one, so a name never comes twice in a run.
    /// </summary>
    public static string Build(bool preview, string extension)
    {
        DateTime stamp;
        lock (Gate)
        {
            stamp = DateTime.Now;
            stamp = stamp.AddTicks(-(stamp.Ticks % TimeSpan.TicksPerMillisecond));
            if (stamp <= _last)
                stamp = _last.AddMilliseconds(1);
            _last = stamp;
        }
        return (preview ? "apercu-" : "scan-") + stamp.ToString("yyyyMMdd-HHmmss-fff") + extension;
    }
}

/// <summary>La résolution qu'annonce l'en-tête d'un fichier image.</summary>
public static class ImageHeaderDpi
{
    private const double InchesPerMetre = 0.0254;
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// The horizontal resolution of a JPEG (JFIF density), PNG (pHYs) or BMP header; null for
    /// another format, a header without it, or a file that can't be read.
    /// </summary>
    public static int? TryRead(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var head = new byte[54];
            var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            if (read >= 2 && head[0] == 0xFF && head[1] == 0xD8)
                return JpegPicture.Read(path).DpiX;
            if (read >= 8 && head.AsSpan(0, 8).SequenceEqual(PngSignature))
                return PngDpi(stream);
            if (read >= 42 && head[0] == 'B' && head[1] == 'M')
                return PerMetre(BitConverter.ToInt32(head, 38));
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Walks the chunks up to the image data; pHYs in unit 1 is pixels per metre.</summary>
    private static int? PngDpi(Stream stream)
    {
        var chunk = new byte[8];
        stream.Position = 8;
        while (stream.ReadAtLeast(chunk, 8, throwOnEndOfStream: false) == 8)
        {
            var length = (chunk[0] << 24) | (chunk[1] << 16) | (chunk[2] << 8) | chunk[3];
            if (chunk.AsSpan(4, 4).SequenceEqual("IDAT"u8) || length < 0)
                return null;
            if (chunk.AsSpan(4, 4).SequenceEqual("pHYs"u8) && length >= 9)
            {
                var data = new byte[9];
                stream.ReadExactly(data);
                return data[8] == 1 ? PerMetre((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : null;
            }
            stream.Seek(length + 4, SeekOrigin.Current);
        }
        return null;
    }

    private static int? PerMetre(int pixelsPerMetre) =>
        pixelsPerMetre > 0 ? (int)Math.Round(pixelsPerMetre * InchesPerMetre) : null;
}

public static class ScanThroughput
{
    /// <summary>
    /// Progress of a page read over the Brother port: the bytes received against the JPEG size
    /// expected for the area (a quarter byte a pixel), from 8 (reported before the page) to 99.
    /// </summary>
    public static int Percent(long received, int widthPx, int heightPx)
    {
        var expected = Math.Max(1L, (long)widthPx * heightPx / 4);
        return (int)Math.Clamp(8 + received * 91 / expected, 8, 99);
    }
}

public static class ScanExporter
{
    /// <summary>Writes the derived format from the scanner's JPEG, off the calling thread.</summary>
    public static Task ExportAsync(string jpegPath, string targetPath, string formatId, int dpiX, int dpiY) =>
        formatId == ScanFormats.PdfFormat.Id
            ? Task.Run(() => PdfJpegWriter.Write(jpegPath, targetPath, dpiX, dpiY))
            : throw new InvalidOperationException($"Le format {formatId} ne se dérive pas du JPEG.");
}
