/*
 * Drives Windows Image Acquisition through late-bound COM calls to list scanners, read each
 * source's capabilities and scan one page to a file. The three async entry points all run their
 * work on the single `_sta` thread, so every COM object is created, used and released on that
 * thread. Each operation creates a fresh device manager, walks its 1-based collections and
 * releases the wrappers it obtained in `finally` blocks. Capability reading and scanning follow
 * the same order: select the handling source on the device, fetch the first item, then read or
 * write item properties by numeric ID through `FindProperty`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FenbeTia.Scanning;

namespace FenbeTia.Services;

/// <summary>
/// Acquisition via Windows Image Acquisition, sur la vitre, le chargeur ou
/// en recto verso selon ce que le pilote publie.
/// </summary>
public sealed class WiaScannerService : IScannerService, IDisposable
{
    /// <summary>
    /// `ListDevices` compares `DeviceInfo.Type` with `DeviceTypeScanner` to keep only scanners, and
    /// reads `DipDevName` as the display name.
    /// </summary>
    private const int DeviceTypeScanner = 1;
    private const int DipDevName = 7;

    // Propriétés du gestionnaire de dispositifs (Windows SDK, section WiaDpsDeviceProperties).
    private const int DpsOpticalX = 3090;
    private const int DpsOpticalY = 3091;
    private const int DpsHandlingCapabilities = 3086;
    private const int DpsHandlingSelect = 3088;

    // Propriétés WIA 2.0 d'une image acquise (Windows SDK, WiaImageItemProperties).
    private const int IpaDataType = 4103;
    private const int IpaDepth = 4104;
    private const int IpaFormat = 4106;
    private const int IpsXRes = 6147;
    private const int IpsYRes = 6148;
    private const int IpsXPos = 6149;
    private const int IpsYPos = 6150;
    private const int IpsXExtent = 6151;
    private const int IpsYExtent = 6152;

    // Sources d'un scanner plat ou duplex équipé d'un chargeur.
    private const int FlatbedFlag = 0x02;
    private const int FeederFlag = 0x01;
    private const int DuplexFlag = 0x04;

    // Sous-types de valeur d'une propriété WIA (Windows SDK, WiaPropertySubType).
    private const int RangeSubType = 1;
    private const int ListSubType = 2;

    private readonly ILogger<WiaScannerService> _logger;
    /// <summary>
    /// Owns the one thread that makes every WIA call. `Dispose` disposes it.
    /// </summary>
    private readonly ComStaThread _sta = new("FenbeTia.WIA");

    public WiaScannerService(ILogger<WiaScannerService> logger) => _logger = logger;

    public Task<IReadOnlyList<ScannerDevice>> ListDevicesAsync() => _sta.InvokeAsync(ListDevices);

    public Task<IReadOnlyList<ScanSourceCapabilities>> ReadCapabilitiesAsync(string deviceId)
        => _sta.InvokeAsync(() => ReadCapabilities(deviceId));

    public Task<ScanResult> ScanAsync(ScanRequest request) => _sta.InvokeAsync(() => Scan(request));

    public void Dispose() => _sta.Dispose();

    /// <summary>
    /// Creates a manager and walks `DeviceInfos` from 1 to `Count`. Each scanner becomes a
    /// `ScannerDevice` whose name falls back to its ID.
    /// </summary>
    private IReadOnlyList<ScannerDevice> ListDevices()
    {
        dynamic manager = CreateManager();
        dynamic devices = manager.DeviceInfos;
        var owned = new List<dynamic>();

        try
        {
            var found = new List<ScannerDevice>();
            int count = (int)devices.Count;

            for (int i = 1; i <= count; i++)
            {
                dynamic device = devices.Item[i];
                // The entry is recorded before the type check, so non-scanner entries and entries
                // read before an exception are also released in `finally`.
                owned.Add(device);

                if ((int)device.Type != DeviceTypeScanner)
                {
                    continue;
                }

                string id = (string)device.DeviceID;
                // `ReadString` returns null for a missing or blank name, so the device ID becomes
                // the label.
                string name = ReadString(device.Properties, DipDevName) ?? id;

                found.Add(new ScannerDevice { Id = id, Name = name });
            }

            _logger.LogInformation("Scanners WIA trouvés : {Count}", found.Count);
            return found;
        }
        finally
        {
            foreach (dynamic device in owned)
            {
                ReleaseCom(device);
            }

            ReleaseCom(devices);
            ReleaseCom(manager);
        }
    }

    /// <summary>
    /// Builds candidate sources from the handling bitmask. For each one it selects the source on
    /// the device, fetches the first item again and reads that item's resolution ranges. Example: a
    /// handling value of 0x05 yields Feeder and Duplex but not Flatbed, because the value is
    /// nonzero and the flatbed bit is clear. A value of 0x07 yields all three sources.
    /// </summary>
    private IReadOnlyList<ScanSourceCapabilities> ReadCapabilities(string deviceId)
    {
        dynamic device = Connect(deviceId);
        dynamic? item = null;

        try
        {
            dynamic properties = device.Properties;
            // A missing or unreadable handling property counts as 0, which leads to a flatbed-only
            // list.
            int handling = ReadInt(properties, DpsHandlingCapabilities) ?? 0;
            int? opticalX = ReadInt(properties, DpsOpticalX);
            int? opticalY = ReadInt(properties, DpsOpticalY);

            var sources = new List<(ScanSourceKind Kind, int Handling, string Label)>();

            // Beaucoup de pilotes annoncent un scanner sans chargeur en ne
            // déclarant aucune permission de manipulation : la vitre est alors
            // la source implicite.
            if (handling == 0 || (handling & FlatbedFlag) != 0)
            {
                sources.Add((ScanSourceKind.Flatbed, FlatbedFlag, "Vitre"));
            }

            if ((handling & FeederFlag) != 0)
            {
                sources.Add((ScanSourceKind.Feeder, FeederFlag, "Chargeur"));
            }

            // Duplex is offered only when the feeder bit is also set. A value of 0x04 alone yields
            // no source at all.
            if ((handling & DuplexFlag) != 0 && (handling & FeederFlag) != 0)
            {
                sources.Add((ScanSourceKind.Duplex, FeederFlag | DuplexFlag, "Recto verso"));
            }

            var result = new List<ScanSourceCapabilities>();

            foreach (var source in sources)
            {
                // `TrySetInt` ignores a missing or rejected selection. In that case the item
                // reflects whatever source the driver currently has selected.
                TrySetInt(properties, DpsHandlingSelect, source.Handling);
                // Each pass releases the item from the previous source before fetching the next; the
                // last item is released in the finally block.
                ReleaseCom(item);
                // `FirstItem` throws when the device has no items, and that exception ends the
                // whole call.
                item = FirstItem(device);
                dynamic itemProperties = item!.Properties;

                ResolutionAxis? horizontal = ReadAxis(itemProperties, IpsXRes);
                ResolutionAxis? vertical = ReadAxis(itemProperties, IpsYRes);

                // A source needs both axes to be listed. Otherwise only a warning is logged and
                // the loop moves on.
                if (horizontal is null || vertical is null)
                {
                    _logger.LogWarning("Source {Source} sans résolution lisible sur {Device}", source.Label, deviceId);
                    continue;
                }

                // `itemProperties` is dynamic, so the `ReadNamed` calls are dynamically bound. A
                // lambda passed to such a call must first be cast to a delegate type, which is why
                // the `Func` casts are there.
                result.Add(new ScanSourceCapabilities
                {
                    Kind = source.Kind,
                    Label = source.Label,
                    Horizontal = horizontal,
                    Vertical = vertical,
                    OpticalX = opticalX,
                    OpticalY = opticalY,
                    ColorModes = ReadNamed(itemProperties, IpaDataType, (Func<int, string>)ColorLabel),
                    BitDepths = ReadNamed(itemProperties, IpaDepth, (Func<int, string>)(depth => depth + " bits")),
                    Formats = ReadFormats(itemProperties),
                });

                _logger.LogInformation(
                    "Source {Source} : {MinX}-{MaxX} dpi horizontal, {MinY}-{MaxY} dpi vertical",
                    source.Label, horizontal.Minimum, horizontal.Maximum, vertical.Minimum, vertical.Maximum);
            }

            // This throws when no source produced both axes, including when the candidate list was
            // empty, as with a handling value of 0x04.
            if (result.Count == 0)
            {
                throw new InvalidOperationException("Ce pilote ne publie aucune résolution de scan.");
            }

            return result;
        }
        finally
        {
            ReleaseCom(item);
            ReleaseCom(device);
        }
    }

    /// <summary>
    /// Selects the requested source and sets the required resolution. It then applies optional
    /// colour and depth, frames the full area and resolves the output format. After that it
    /// transfers and saves the image and reads the DPI back from the written file. Progress goes to
    /// 12 before the transfer and to 100 once the file is saved.
    /// </summary>
    private ScanResult Scan(ScanRequest request)
    {
        dynamic device = Connect(request.DeviceId);
        dynamic? item = null;

        try
        {
            dynamic properties = device.Properties;

            // Any kind other than Feeder or Duplex selects the flatbed.
            int handling = request.Source switch
            {
                ScanSourceKind.Feeder => FeederFlag,
                ScanSourceKind.Duplex => FeederFlag | DuplexFlag,
                _ => FlatbedFlag,
            };

            TrySetInt(properties, DpsHandlingSelect, handling);
            item = FirstItem(device);
            dynamic itemProperties = item!.Properties;

            // La résolution est l'unique paramètre que le moteur exige du
            // pilote ; les autres sont imposés quand le pilote les connaît.
            SetRequired(itemProperties, IpsXRes, request.DpiX);
            SetRequired(itemProperties, IpsYRes, request.DpiY);

            if (request.ColorMode is { } colorMode)
            {
                TrySetInt(itemProperties, IpaDataType, colorMode);
            }

            if (request.BitDepth is { } bitDepth)
            {
                TrySetInt(itemProperties, IpaDepth, bitDepth);
            }

            // Cadre l'acquisition sur toute la surface publiée par le pilote.
            TrySetInt(itemProperties, IpsXPos, ReadAxis(itemProperties, IpsXPos)?.Minimum ?? 0);
            TrySetInt(itemProperties, IpsYPos, ReadAxis(itemProperties, IpsYPos)?.Minimum ?? 0);
            // The extents go to the maximum of their published range. Failures are ignored, so the
            // driver's default extent stays.
            TrySetToMaximum(itemProperties, IpsXExtent);
            TrySetToMaximum(itemProperties, IpsYExtent);

            // An unknown or null format ID falls back to the first available format, which is PNG
            // whenever the driver lists PNG.
            ScanFormat format = ResolveFormat(itemProperties, request.FormatId);
            // This has no effect when the directory already exists.
            Directory.CreateDirectory(request.OutputDirectory);
            string target = Path.Combine(request.OutputDirectory, ScanFileNames.Build(request.Preview, format.Extension));

            _logger.LogInformation(
                "Acquisition {Mode} {DpiX}x{DpiY} vers {Extension}",
                request.Preview ? "aperçu" : "scan", request.DpiX, request.DpiY, format.Extension);

            request.Progress?.Report(12);

            dynamic image;

            try
            {
                // A null or empty format ID calls `Transfer` without an argument, which leaves the
                // choice of format to the driver.
                image = string.IsNullOrEmpty(format.Id)
                    ? item.Transfer()
                    : item.Transfer(format.Id!);
            }
            catch (COMException error)
            {
                _logger.LogError(error, "Transfert WIA refusé");
                throw new InvalidOperationException("Le pilote a refusé l'acquisition à cette résolution.", error);
            }

            // The image wrapper is released even when `SaveFile` throws.
            try
            {
                image.SaveFile(target);
            }
            finally
            {
                ReleaseCom(image);
            }

            request.Progress?.Report(100);

            // This may be null. It is returned next to the requested values so callers can compare
            // what the file header records with what was asked for.
            int? dpi = ImageHeaderDpi.TryRead(target);
            _logger.LogInformation("Fichier écrit, dpi d'en-tête : {Dpi}", dpi);

            return new ScanResult
            {
                FilePath = target,
                RequestedDpiX = request.DpiX,
                RequestedDpiY = request.DpiY,
                FileDpi = dpi,
            };
        }
        finally
        {
            ReleaseCom(item);
            ReleaseCom(device);
        }
    }

    /// <summary>
    /// Libère entièrement le RCW d'un objet COM ; un objet déjà détaché ou
    /// qui n'est pas un objet COM est ignoré.
    /// </summary>
    private static void ReleaseCom(object? com)
    {
        if (com is null)
        {
            return;
        }

        try
        {
            while (Marshal.ReleaseComObject(com) > 0)
            {
            }
        }
        catch (Exception error) when (error is ArgumentException or InvalidComObjectException)
        {
            // RCW déjà détaché : rien à faire.
        }
    }

    /// <summary>
    /// `GetTypeFromProgID` returns null when the WIA automation component is not registered. That
    /// case is reported with its own message.
    /// </summary>
    private static dynamic CreateManager() =>
        Activator.CreateInstance(
            Type.GetTypeFromProgID("WIA.DeviceManager")
            ?? throw new InvalidOperationException("Windows Image Acquisition n'est pas disponible sur ce PC.")
        ) ?? throw new InvalidOperationException("Impossible de démarrer WIA.");

    /// <summary>
    /// Finds the `DeviceInfo` whose ID matches exactly (ordinal, case-sensitive) and returns the
    /// `Device` that `Connect` produced. The caller owns that device and must release it. All
    /// `DeviceInfo` wrappers are released in `finally`, including on the return path.
    /// </summary>
    private static dynamic Connect(string deviceId)
    {
        dynamic manager = CreateManager();
        dynamic devices = manager.DeviceInfos;
        var owned = new List<dynamic>();

        try
        {
            int count = (int)devices.Count;

            for (int i = 1; i <= count; i++)
            {
                dynamic device = devices.Item[i];
                owned.Add(device);

                if (string.Equals((string)device.DeviceID, deviceId, StringComparison.Ordinal))
                {
                    return device.Connect();
                }
            }

            // Reached when no entry matches, for example when the device was unplugged after
            // listing.
            throw new InvalidOperationException("Ce scanner n'est plus visible. Actualise la liste.");
        }
        finally
        {
            foreach (dynamic device in owned)
            {
                ReleaseCom(device);
            }

            ReleaseCom(devices);
            ReleaseCom(manager);
        }
    }

    /// <summary>
    /// Returns item 1 of the 1-based `Items` collection. The caller owns and releases it.
    /// </summary>
    private static dynamic FirstItem(dynamic device)
    {
        dynamic items = device.Items;

        if ((int)items.Count < 1)
        {
            throw new InvalidOperationException("Ce périphérique n'a pas de source de scan.");
        }

        return items[1];
    }

    /// <summary>
    /// Turns a property's allowed values into an axis. Example: a list of {300, 75, 150} sorts to
    /// [75, 150, 300], giving Minimum 75, Maximum 300 and Step 1. A range subtype uses its min, max
    /// and step. Any other subtype is read as one fixed value.
    /// </summary>
    private static ResolutionAxis? ReadAxis(dynamic propertyBag, int propertyId)
    {
        dynamic? property = FindProperty(propertyBag, propertyId);
        if (property is null)
        {
            return null;
        }

        int subType = (int)property.SubType;

        if (subType == ListSubType)
        {
            List<int> listed = ReadVector(property.SubTypeValues);
            if (listed.Count == 0)
            {
                return null;
            }

            listed.Sort();

            return new ResolutionAxis
            {
                Minimum = listed[0],
                Maximum = listed[^1],
                Step = 1,
                Values = listed,
            };
        }

        if (subType == RangeSubType)
        {
            int minimum = Convert.ToInt32(property.SubTypeMin, CultureInfo.InvariantCulture);
            int maximum = Convert.ToInt32(property.SubTypeMax, CultureInfo.InvariantCulture);
            int step = Convert.ToInt32(property.SubTypeStep, CultureInfo.InvariantCulture);
            // A step of zero or less is treated as 1.
            if (step < 1) step = 1;

            return new ResolutionAxis
            {
                Minimum = minimum,
                Maximum = maximum,
                Step = step,
                Values = ResolutionMath.Expand(minimum, maximum, step) ?? [minimum, maximum],
            };
        }

        // Valeur en lecture seule publiée par le pilote : elle fait foi.
        int current = Convert.ToInt32(property.Value, CultureInfo.InvariantCulture);

        return new ResolutionAxis { Minimum = current, Maximum = current, Step = 1, Values = [current] };
    }

    /// <summary>
    /// First tries to enumerate the vector. If a binder, cast or COM error occurs, any partial
    /// results are discarded. When enumeration produced nothing, including an empty enumeration, it
    /// reads `Count` and the 1-based `Item` through reflection; errors in that path propagate.
    /// </summary>
    private static List<int> ReadVector(object vector)
    {
        var values = new List<int>();

        try
        {
            if (vector is IEnumerable enumerable and not string)
            {
                foreach (object item in enumerable)
                {
                    values.Add(Convert.ToInt32(item, CultureInfo.InvariantCulture));
                }
            }
        }
        catch (Exception error) when (error is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException or COMException)
        {
            values.Clear();
        }

        if (values.Count > 0)
        {
            return values;
        }

        // Repli : lecture du vecteur par indice à base 1.
        int count = Convert.ToInt32(vector.GetType().InvokeMember(
            "Count",
            System.Reflection.BindingFlags.GetProperty,
            null,
            vector,
            null), CultureInfo.InvariantCulture);

        for (int i = 1; i <= count; i++)
        {
            object? value = vector.GetType().InvokeMember(
                "Item",
                System.Reflection.BindingFlags.GetProperty,
                null,
                vector,
                [i]);

            values.Add(Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }

        return values;
    }

    /// <summary>
    /// Returns an empty array when the property is absent. Duplicates are removed while the
    /// first-seen order is kept. Example: depths [8, 8, 16] become "8 bits" and "16 bits".
    /// </summary>
    private static IReadOnlyList<NamedValue> ReadNamed(dynamic propertyBag, int propertyId, Func<int, string> label)
    {
        ResolutionAxis? axis = ReadAxis(propertyBag, propertyId);
        if (axis is null)
        {
            return Array.Empty<NamedValue>();
        }

        IReadOnlyList<int> values = axis.Values
            ?? ResolutionMath.Expand(axis.Minimum, axis.Maximum, axis.Step)
            ?? [axis.Minimum, axis.Maximum];

        return values
            .Distinct()
            .Select(value => new NamedValue { Value = value, Label = label(value) })
            .ToList();
    }

    /// <summary>
    /// Only a list-typed format property is enumerated. Each token must parse as a GUID, and a
    /// repeated ID is skipped. When nothing usable is found, BMP is added, so the result is never
    /// empty.
    /// </summary>
    private static IReadOnlyList<ScanFormat> ReadFormats(dynamic propertyBag)
    {
        dynamic? property = FindProperty(propertyBag, IpaFormat);
        var formats = new List<ScanFormat>();

        if (property is not null && (int)property.SubType == ListSubType)
        {
            dynamic values = property.SubTypeValues;
            int count = (int)values.Count;

            for (int i = 1; i <= count; i++)
            {
                string? token = Convert.ToString(values[i], CultureInfo.InvariantCulture);
                ScanFormat? format = MatchFormat(token ?? "");

                if (format is not null && !formats.Any(existing => existing.Id == format.Id))
                {
                    formats.Add(format);
                }
            }
        }

        if (formats.Count == 0)
        {
            formats.Add(KnownFormats.Select(ToFormat).First(item => item.Label == "BMP"));
        }

        // `OrderBy` is stable, so PNG comes first, then TIFF, then the rest in driver order.
        // Example: a driver list of BMP, JPEG, PNG becomes PNG, BMP, JPEG.
        return formats
            .OrderBy(item => item.Label == "PNG" ? 0 : item.Label == "TIFF" ? 1 : 2)
            .ToList();
    }

    /// <summary>
    /// The comparison ignores case. A null or unmatched ID picks element 0, which always exists
    /// because `ReadFormats` never returns an empty list.
    /// </summary>
    private static ScanFormat ResolveFormat(dynamic properties, string? requestedId)
    {
        IReadOnlyList<ScanFormat> available = ReadFormats(properties);

        return available.FirstOrDefault(item =>
            string.Equals(item.Id, requestedId, StringComparison.OrdinalIgnoreCase)) ?? available[0];
    }

    /// <summary>
    /// Normalising to the braced upper-case form lets brace-less or lower-case GUIDs match the
    /// table. A valid GUID that is not in the table is still kept, with a generic label and a
    /// `.bin` extension.
    /// </summary>
    private static ScanFormat? MatchFormat(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || !Guid.TryParse(raw, out Guid guid))
        {
            return null;
        }

        string normalized = guid.ToString("B").ToUpperInvariant();

        foreach (var known in KnownFormats)
        {
            if (string.Equals(known.Id, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return ToFormat(known);
            }
        }

        return new ScanFormat { Id = normalized, Label = "Image", Extension = ".bin" };
    }

    private static ScanFormat ToFormat((string Id, string Label, string Extension) known) =>
        new() { Id = known.Id, Label = known.Label, Extension = known.Extension };

    /// <summary>
    /// The IDs are stored in the braced upper-case form that `MatchFormat` produces. `ReadFormats`
    /// looks up its fallback by the label "BMP", so that label must stay present.
    /// </summary>
    private static readonly (string Id, string Label, string Extension)[] KnownFormats =
    [
        ("{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}", "PNG", ".png"),
        ("{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}", "TIFF", ".tif"),
        ("{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}", "BMP", ".bmp"),
        ("{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}", "JPEG", ".jpg"),
        ("{B96B3CB0-0728-11D3-9D7B-0000F81EF32E}", "GIF", ".gif"),
    ];

    /// <summary>
    /// A value outside 0–8 is labelled "Mode n"; for example, 12 becomes "Mode 12".
    /// </summary>
    private static string ColorLabel(int value) => value switch
    {
        0 => "Noir et blanc",
        1 => "Tramé",
        2 => "Niveaux de gris",
        3 => "Couleur",
        4 => "Couleur (seuil)",
        5 => "Couleur (tramé)",
        6 => "RGB brut",
        7 => "BGR brut",
        8 => "Gris brut",
        _ => "Mode " + value,
    };

    /// <summary>
    /// Unlike `TrySetInt`, this throws when the property is missing, and a `COMException` from the
    /// write is not caught.
    /// </summary>
    private static void SetRequired(dynamic propertyBag, int propertyId, int value)
    {
        dynamic? property = FindProperty(propertyBag, propertyId);
        if (property is null)
        {
            throw new InvalidOperationException("Le pilote n'expose pas la résolution demandée.");
        }

        property.Value = value;
    }

    /// <summary>
    /// Does nothing when the property is absent, and swallows a rejected write.
    /// </summary>
    private static void TrySetInt(dynamic propertyBag, int propertyId, int value)
    {
        dynamic? property = FindProperty(propertyBag, propertyId);
        if (property is null)
        {
            return;
        }

        try
        {
            property.Value = value;
        }
        catch (COMException)
        {
            // Propriété en lecture seule ou valeur rejetée : le défaut du
            // pilote s'applique.
        }
    }

    /// <summary>
    /// For a read-only single value this writes the current value back, and any rejection is
    /// swallowed.
    /// </summary>
    private static void TrySetToMaximum(dynamic propertyBag, int propertyId)
    {
        ResolutionAxis? axis = ReadAxis(propertyBag, propertyId);
        if (axis is not null)
        {
            TrySetInt(propertyBag, propertyId, axis.Maximum);
        }
    }

    /// <summary>
    /// Returns null when the property is absent or its value cannot be converted to an `int`.
    /// </summary>
    private static int? ReadInt(dynamic propertyBag, int propertyId)
    {
        dynamic? property = FindProperty(propertyBag, propertyId);
        if (property is null)
        {
            return null;
        }

        try
        {
            return Convert.ToInt32(property.Value, CultureInfo.InvariantCulture);
        }
        catch (Exception error) when (error is COMException or FormatException or InvalidCastException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing, empty or whitespace value becomes null so callers can fall back with `??`.
    /// </summary>
    private static string? ReadString(dynamic propertyBag, int propertyId)
    {
        dynamic? property = FindProperty(propertyBag, propertyId);
        if (property is null)
        {
            return null;
        }

        string? value = Convert.ToString(property.Value, CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Scans the 1-based bag linearly and returns the first property whose ID matches, or null when
    /// none does.
    /// </summary>
    private static dynamic? FindProperty(dynamic propertyBag, int propertyId)
    {
        int count = (int)propertyBag.Count;

        for (int i = 1; i <= count; i++)
        {
            dynamic property = propertyBag[i];

            if ((int)property.PropertyID == propertyId)
            {
                return property;
            }
        }

        return null;
    }
}
