namespace FenbeTia.Services;

using System.Globalization;
using System.Text;

using FenbeTia.Scanning;

/// <summary>
/// Trames du port de numérisation Brother (54921). Une requête : ESC, la lettre de commande, LF,
/// puis « Clé=Valeur » LF par champ, et l'octet 0x80 pour finir.
/// </summary>
public static class BrotherScanProtocol
{
    /// <summary>The scanner's mode for a WIA data type (0 black and white, 1 dithered, 2 gray, else colour).</summary>
    public static string ColorMode(int? wiaDataType) => wiaDataType switch
    {
        0 => "TEXT",
        1 => "ERRDIF",
        2 => "GRAY64",
        _ => "CGRAY",
    };

    public static byte[] CreateCommand(string command, params (string Key, string Value)[] fields)
    {
        var text = new StringBuilder();
        text.Append('\x1B').Append(command).Append('\n');
        foreach (var (key, value) in fields)
        {
            text.Append(key).Append('=').Append(value).Append('\n');
        }

        return [.. Encoding.ASCII.GetBytes(text.ToString()), 0x80];
    }

    /// <summary>
    /// The reply to I: a two-byte little-endian length, then
    /// "dpiX,dpiY,adf,widthMm,widthPx,heightMm,heightPx". Anything but seven positive integers is
    /// refused.
    /// </summary>
    public static bool TryParseLease(ReadOnlySpan<byte> reply, out BrotherLease? lease)
    {
        lease = null;
        if (reply.Length < 2)
        {
            return false;
        }

        var length = Math.Min(reply[0] | (reply[1] << 8), reply.Length - 2);
        var parts = Encoding.ASCII.GetString(reply.Slice(2, length)).Trim().Split(',');
        var values = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out values[i]) || values[i] <= 0)
            {
                return false;
            }
        }

        if (values.Length != 7)
        {
            return false;
        }

        lease = new BrotherLease { DpiX = values[0], DpiY = values[1], WidthPx = values[4], HeightPx = values[6] };
        return true;
    }
}

/// <summary>Résolution et zone accordées par le scanner pour une acquisition.</summary>
public sealed class BrotherLease
{
    public int DpiX { get; init; }
    public int DpiY { get; init; }
    public int WidthPx { get; init; }
    public int HeightPx { get; init; }
}

/// <summary>Les résolutions qu'un scanner Brother accorde, en couleur et en gris.</summary>
public sealed class BrotherProfile
{
    /// <summary>The resolutions the scanner offers, kept inside the granted range.</summary>
    private static readonly int[] Resolutions = [100, 150, 200, 300, 600, 1200, 2400];

    public required string Host { get; init; }
    public int MinX { get; init; }
    public int MinY { get; init; }
    public int MaxX { get; init; }
    public int MaxY { get; init; }
    public int GrayMaxX { get; init; }
    public int GrayMaxY { get; init; }

    /// <summary>The one source of the port: the feeder, in colour or gray, as JPEG or PDF.</summary>
    public ScanSourceCapabilities ToSource() => new()
    {
        Kind = ScanSourceKind.Feeder,
        Label = "Brother (réseau)",
        Horizontal = Axis(MinX, MaxX),
        Vertical = Axis(MinY, MaxY),
        GrayscaleHorizontal = Axis(MinX, GrayMaxX),
        GrayscaleVertical = Axis(MinY, GrayMaxY),
        ColorModes =
        [
            new NamedValue { Value = 3, Label = "Couleur" },
            new NamedValue { Value = 2, Label = "Niveaux de gris" },
        ],
        BitDepths = [],
        Formats = ScanFormats.Brother,
    };

    private static ResolutionAxis Axis(int minimum, int maximum) => new()
    {
        Minimum = minimum,
        Maximum = maximum,
        Step = 1,
        Values = Resolutions.Where(value => value > minimum && value < maximum).Prepend(minimum).Append(maximum).Distinct().ToList(),
    };
}
