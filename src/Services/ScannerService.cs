using Microsoft.Extensions.Logging;
using FenbeTia.Scanning;

namespace FenbeTia.Services;

/// <summary>
/// Fast scan path over Brother's network protocol, on a Brother device only.
/// </summary>
/// <remarks>
/// WIA still does the device discovery: it is the only way to find the printer and its network
/// name. A Brother is recognised by the port answering its scan descriptor, not by its vendor
/// string, which is localised (« Brother RJ-4230B USB »). The Brother path is taken only when
/// its range compares with WIA's the same way on both axes; otherwise the device keeps WIA.
/// </remarks>
public sealed class ScannerService : IScannerService
{
    /// <summary>WIA names JPEG by this format GUID, not by its MIME type.</summary>
    private const string WiaJpegFormatId = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

    private readonly WiaScannerService _wia;
    private readonly BrotherScanClient _brother;
    private readonly ScannerAddressResolver _addresses;
    private readonly ILogger<ScannerService> _logger;
    private readonly Dictionary<string, string> _hosts = new(StringComparer.Ordinal);
    private IReadOnlyList<ScannerDevice> _devices = [];

    public ScannerService(
        WiaScannerService wia,
        BrotherScanClient brother,
        ScannerAddressResolver addresses,
        ILogger<ScannerService> logger)
    {
        _wia = wia;
        _brother = brother;
        _addresses = addresses;
        _logger = logger;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The devices are remembered: the Brother probe needs the network name WIA reports, which only
    /// WIA enumeration exposes.
    /// </remarks>
    public async Task<IReadOnlyList<ScannerDevice>> ListDevicesAsync()
    {
        _devices = await _wia.ListDevicesAsync();
        return _devices;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The Brother answer is used for the whole device, whichever source is selected. The point of
    /// the choice is the sheet feeder and, for Altador, the user-defined area that WIA collapses to
    /// the largest standard size.
    /// </remarks>
    public async Task<IReadOnlyList<ScanSourceCapabilities>> ReadCapabilitiesAsync(string deviceId)
    {
        // Without a prior ListDevicesAsync the device list is empty, no host is found and the
        // device stays on WIA.
        var host = ResolveHost(deviceId);
        BrotherProfile? profile = null;
        if (host is not null)
        {
            try { profile = await _brother.ProbeAsync(host); }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Le port Brother de {Host} n'a pas répondu, WIA est conservé", host);
            }
        }
        else
        {
            _logger.LogInformation("Pas d'adresse réseau pour {Device}", deviceId);
        }

        // WIA capabilities are read even when the Brother probe answered, because its range is
        // what the Brother profile is compared against.
        var wia = await _wia.ReadCapabilitiesAsync(deviceId);
        if (profile is null)
        {
            // Dropping the host here keeps a device that once took the Brother path from staying
            // on it after the probe fails.
            _hosts.Remove(deviceId);
            return WithPdf(wia);
        }

        // With no WIA source both maxima are 0, so any Brother range counts as no smaller on both
        // axes and is kept.
        var wiaMaximumX = wia.Count == 0 ? 0 : wia.Max(source => source.Horizontal.Maximum);
        var wiaMaximumY = wia.Count == 0 ? 0 : wia.Max(source => source.Vertical.Maximum);

        // The Brother profile is kept when its range is no larger than WIA's on both axes or no
        // smaller on both; a range larger on one axis and smaller on the other keeps WIA.
        if (!(profile.MaxX <= wiaMaximumX && profile.MaxY <= wiaMaximumY
            || profile.MaxX >= wiaMaximumX && profile.MaxY >= wiaMaximumY))
        {
            // A mixed answer, such as Brother 600x300 against WIA 300x600, is not trusted and the
            // device falls back to WIA.
            _hosts.Remove(deviceId);
            return WithPdf(wia);
        }

        _hosts[deviceId] = profile.Host;
        _logger.LogInformation(
            "Scanner {Device} : WIA {WiaX}x{WiaY} dpi, port Brother {MaxX}x{MaxY} dpi",
            deviceId, wiaMaximumX, wiaMaximumY, profile.MaxX, profile.MaxY);
        // Only the Brother source is offered, so the WIA sources of this device are hidden from
        // the user.
        return [profile.ToSource()];
    }

    /// <inheritdoc />
    public async Task<ScanResult> ScanAsync(ScanRequest request)
    {
        // A device is in this map only after its last capability read chose the Brother profile,
        // so every later scan of it, preview or not, goes over the Brother port.
        if (_hosts.TryGetValue(request.DeviceId, out var host))
            return await _brother.ScanAsync(host, request);

        // A PDF through WIA is taken as a bitmap and handed to PdfJpegWriter at the requested
        // resolution.
        if (!request.Preview && request.FormatId == "application/pdf")
        {
            // The bitmap is scanned into the same output folder and moved out once the PDF exists.
            var page = await _wia.ScanAsync(new ScanRequest
            {
                DeviceId = request.DeviceId,
                Source = request.Source,
                DpiX = request.DpiX,
                DpiY = request.DpiY,
                ColorMode = request.ColorMode,
                BitDepth = request.BitDepth,
                FormatId = WiaJpegFormatId,
                OutputDirectory = request.OutputDirectory,
                Preview = false,
            });
            // The PDF is written straight into the output folder.
            var pdf = Path.Combine(request.OutputDirectory, ScanFileNames.Build(false, ".pdf"));
            // A failed write leaves no half-written PDF behind; the bitmap stays where WIA put it.
            try
            {
                PdfJpegWriter.Write(page.FilePath, pdf, request.DpiX, request.DpiY);
            }
            catch
            {
                TryDelete(pdf);
                throw;
            }

            // The bitmap is moved to the preview folder and kept for display.
            Directory.CreateDirectory(AppPaths.Preview);
            var displayPath = Path.Combine(AppPaths.Preview, Path.GetFileName(page.FilePath));
            // Overwriting lets a bitmap with the same file name replace an older preview instead
            // of throwing.
            File.Move(page.FilePath, displayPath, overwrite: true);
            return new ScanResult
            {
                FilePath = pdf,
                RequestedDpiX = page.RequestedDpiX,
                RequestedDpiY = page.RequestedDpiY,
                FileDpi = page.FileDpi,
                DisplayPath = displayPath,
            };
        }

        // A PDF page is asked for as "image/jpeg", which WIA only knows by its GUID.
        return await _wia.ScanAsync(request.FormatId == "image/jpeg" ? request with { FormatId = WiaJpegFormatId } : request);
    }

    /// <summary>
    /// Gives a source that delivers bitmaps the PDF format it will be scanned under. Sources that
    /// already list a PDF format are kept as they are; for the others the page is read as a bitmap
    /// and handed to <see cref="PdfJpegWriter"/> at the requested resolution.
    /// </summary>
    private static IReadOnlyList<ScanSourceCapabilities> WithPdf(IReadOnlyList<ScanSourceCapabilities> sources) =>
        [.. sources.Select(source =>
            source.Formats.Any(format => format.Id == "application/pdf") ? source
            : new ScanSourceCapabilities
            {
                Kind = source.Kind,
                Label = source.Label,
                Horizontal = source.Horizontal,
                Vertical = source.Vertical,
                OpticalX = source.OpticalX,
                OpticalY = source.OpticalY,
                GrayscaleHorizontal = source.GrayscaleHorizontal,
                GrayscaleVertical = source.GrayscaleVertical,
                ColorModes = source.ColorModes,
                BitDepths = source.BitDepths,
                Formats = [.. source.Formats, ScanFormats.PdfFormat],
            })];

    /// <summary>
    /// Only IOException is swallowed, so the original write error rethrown by the caller is not
    /// masked by a cleanup failure.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
        }
    }

    private string? ResolveHost(string deviceId)
    {
        // The name comes from the last enumeration; a device missing from it, or with a blank
        // name, gets no network path.
        var name = _devices.FirstOrDefault(device => device.Id == deviceId)?.Name;
        if (string.IsNullOrWhiteSpace(name)) return null;

        var host = _addresses.TryResolve(name);
        if (host is null) _logger.LogInformation("Pas d'adresse réseau pour {Name}", name);
        return host;
    }
}
