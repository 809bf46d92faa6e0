namespace FenbeTia.Scanning;

/// <summary>
/// Taille, composantes et résolution d'un JPEG, lues dans ses marqueurs sans décoder l'image.
/// </summary>
public sealed record JpegPicture(int Width, int Height, int Components, int? DpiX, int? DpiY)
{
    public static JpegPicture Read(string path)
    {
        using var stream = File.OpenRead(path);
        var head = new byte[4];
        if (stream.ReadAtLeast(head.AsSpan(0, 2), 2, throwOnEndOfStream: false) < 2
            || head[0] != 0xFF || head[1] != 0xD8)
            throw new InvalidOperationException($"Le fichier {Path.GetFileName(path)} n'est pas une image JPEG.");

        int? dpiX = null, dpiY = null;
        // Each segment: FF, the marker, a big-endian length that counts itself, then the data.
        while (stream.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4 && head[0] == 0xFF)
        {
            var marker = head[1];
            var length = (head[2] << 8) | head[3];
            // The image data starts at SOS, and EOI ends the file: no frame header came before.
            if (marker is 0xDA or 0xD9 || length < 2)
                break;

            var isFrame = marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC;
            if (!isFrame && marker != 0xE0)
            {
                stream.Seek(length - 2, SeekOrigin.Current);
                continue;
            }

            var data = new byte[length - 2];
            if (stream.ReadAtLeast(data, data.Length, throwOnEndOfStream: false) < data.Length)
                break;
            // SOF0-3, 5-7, 9-11, 13-15: precision, height, width, component count.
            if (isFrame && data.Length >= 6)
                return new JpegPicture((data[3] << 8) | data[4], (data[1] << 8) | data[2], data[5], dpiX, dpiY);

            // JFIF APP0: "JFIF\0", version (2 bytes), unit, X density, Y density.
            if (data.Length >= 12 && data.AsSpan(0, 5).SequenceEqual("JFIF\0"u8))
            {
                dpiX = Dpi(data[7], (data[8] << 8) | data[9]);
                dpiY = Dpi(data[7], (data[10] << 8) | data[11]);
            }
        }

        throw new InvalidOperationException($"Le fichier {Path.GetFileName(path)} n'a pas d'en-tête d'image JPEG lisible.");
    }

    /// <summary>Unit 1 is dots per inch, unit 2 dots per centimetre; unit 0 only gives the aspect.</summary>
    private static int? Dpi(byte unit, int density) => density <= 0 ? null : unit switch
    {
        1 => density,
        2 => (int)Math.Round(density * 2.54),
        _ => null
    };
}
