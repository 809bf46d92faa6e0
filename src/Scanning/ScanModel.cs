namespace FenbeTia.Scanning;

public enum ScanSourceKind
{
    Flatbed,
    Feeder,
    Duplex,
}

public sealed class ScannerDevice
{
    public required string Id { get; init; }
    public required string Name { get; init; }

    public override string ToString() => Name;
}

/// <summary>Les résolutions d'un axe : une plage à pas fixe, ou une liste de valeurs.</summary>
public sealed class ResolutionAxis
{
    public int Minimum { get; init; }
    public int Maximum { get; init; }
    public int Step { get; init; } = 1;
    public IReadOnlyList<int>? Values { get; init; }

    /// <summary>
    /// Clamps to the range, then takes the nearest listed value, or else the nearest
    /// Minimum + k × Step.
    /// </summary>
    public int Snap(int value)
    {
        var clamped = Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum));
        if (Values is { Count: > 0 })
            return Values.MinBy(candidate => Math.Abs(candidate - clamped));

        var step = Math.Max(1, Step);
        var snapped = Minimum + (int)Math.Round((clamped - Minimum) / (double)step, MidpointRounding.AwayFromZero) * step;
        // Rounding up may pass a maximum that is not on the grid; the step below it is taken.
        return snapped > Maximum ? snapped - step : snapped;
    }
}

public static class ResolutionMath
{
    private const int MaximumListed = 64;
    private static readonly int[] Common = [75, 100, 150, 200, 300, 400, 600, 1200, 2400, 4800];

    /// <summary>
    /// Every value of the grid when there are at most 64; otherwise a jump list of the minimum,
    /// the common resolutions on the grid inside the range, and the maximum. Null for an empty
    /// range or a step under 1.
    /// </summary>
    public static IReadOnlyList<int>? Expand(int minimum, int maximum, int step)
    {
        if (maximum < minimum || step < 1)
            return null;

        if ((maximum - minimum) / step + 1 <= MaximumListed)
            return Enumerable.Range(0, (maximum - minimum) / step + 1).Select(index => minimum + index * step).ToList();

        return Common
            .Where(value => value > minimum && value < maximum && (value - minimum) % step == 0)
            .Prepend(minimum)
            .Append(maximum)
            .ToList();
    }
}

public sealed class NamedValue
{
    public int Value { get; init; }
    public required string Label { get; init; }

    public override string ToString() => Label;
}

public sealed class ScanFormat
{
    public string? Id { get; init; }
    public required string Label { get; init; }
    public required string Extension { get; init; }

    public override string ToString() => Label;
}

/// <summary>Ce qu'une source du scanner sait faire : résolutions, couleurs, profondeurs, formats.</summary>
public sealed class ScanSourceCapabilities
{
    public ScanSourceKind Kind { get; init; }
    public required string Label { get; init; }
    public required ResolutionAxis Horizontal { get; init; }
    public required ResolutionAxis Vertical { get; init; }
    public int? OpticalX { get; init; }
    public int? OpticalY { get; init; }
    /// <summary>The driver's own range in gray or black and white, when it differs from colour.</summary>
    public ResolutionAxis? GrayscaleHorizontal { get; init; }
    public ResolutionAxis? GrayscaleVertical { get; init; }
    public IReadOnlyList<NamedValue> ColorModes { get; init; } = [];
    public IReadOnlyList<NamedValue> BitDepths { get; init; } = [];
    public IReadOnlyList<ScanFormat> Formats { get; init; } = [];

    public override string ToString() => Label;
}

public sealed record ScanRequest
{
    public required string DeviceId { get; init; }
    public ScanSourceKind Source { get; init; }
    public int DpiX { get; init; }
    public int DpiY { get; init; }
    /// <summary>WIA data type: 0 black and white, 1 dithered, 2 gray, 3 colour.</summary>
    public int? ColorMode { get; init; }
    public int? BitDepth { get; init; }
    public string? FormatId { get; init; }
    public required string OutputDirectory { get; init; }
    public bool Preview { get; init; }
    public IProgress<int>? Progress { get; init; }
}

public sealed class ScanResult
{
    public required string FilePath { get; init; }
    public int RequestedDpiX { get; init; }
    public int RequestedDpiY { get; init; }
    /// <summary>The resolution the file's header states, when it states one.</summary>
    public int? FileDpi { get; init; }
    /// <summary>The image to show when the saved file is not one (a PDF shows its JPEG).</summary>
    public string? DisplayPath { get; init; }
}
