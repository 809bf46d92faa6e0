/*
 * Talks to a Brother scanner over a raw TCP connection that is limited to private IPv4 addresses.
 * Each session connects, checks the greeting banner, then sends lease requests that return the
 * resolution and area the scanner will actually use. ProbeAsync sends three leases on one
 * connection to learn the minimum, gray maximum and color maximum resolutions, and retries when
 * the banner reports busy. ScanAsync leases the requested settings, sends the acquisition command
 * with the granted values, streams the framed page into a JPEG file, then may convert it. On
 * failure, partial files are deleted.
 */
namespace FenbeTia.Services;

using Microsoft.Extensions.Logging;

using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using FenbeTia.Scanning;

/// <summary>Pilote réseau Brother : connexion, négociation des résolutions et acquisition.</summary>
public sealed class BrotherScanClient
{
    /// <summary>
    /// Upper bound on the summed payload bytes of one page: 768 MiB, or 805,306,368 bytes.
    /// ReadPageAsync aborts once its running total exceeds it.
    /// </summary>
    private const int MaxPageBytes = 768 * 1024 * 1024;

    private readonly ILogger<BrotherScanClient> _logger;

    public BrotherScanClient(ILogger<BrotherScanClient> logger)
    {
        _logger = logger;
    }

    public async Task<BrotherProfile> ProbeAsync(string host)
    {
        // A busy failure on attempts 1 to 3 waits 400, 800, then 1200 ms and tries again. On
        // attempt 4 the filter is false and the exception propagates, so there are at most four
        // tries.
        var attempt = 1;
        while (true)
        {
            try
            {
                return await ProbeCoreAsync(host);
            }
            // Seule « occupé » se retente. Un autre refus est donné d'office.
            catch (InvalidOperationException ex) when (ex.Message.Contains("occupé", StringComparison.Ordinal) && attempt < 4)
            {
                _logger.LogInformation("Scanner Brother occupé, nouvel essai {Attempt}", attempt);
                await Task.Delay(TimeSpan.FromMilliseconds(400 * attempt));
            }
            attempt++;
        }
    }

    private async Task<BrotherProfile> ProbeCoreAsync(string host)
    {
        using var client = await ConnectAsync(host, CancellationToken.None);
        var stream = client.GetStream();
        await ReadBannerAsync(stream, CancellationToken.None);

        // All three leases share this connection and come after the banner read. The 100 dpi gray
        // request gives the minimum. The two 2400 dpi requests show the most the scanner grants in
        // gray and in color, since each lease returns the resolution it will actually apply.
        var gray = await LeaseOnStreamAsync(stream, 100, 100, "GRAY64", CancellationToken.None);
        var grayMax = await LeaseOnStreamAsync(stream, 2400, 2400, "GRAY64", CancellationToken.None);
        var color = await LeaseOnStreamAsync(stream, 2400, 2400, "CGRAY", CancellationToken.None);

        _logger.LogInformation(
            "Brother {Host} : gris {GrayX}x{GrayY} dpi, couleur {ColorX}x{ColorY} dpi",
            host, grayMax.DpiX, grayMax.DpiY, color.DpiX, color.DpiY);

        return new BrotherProfile
        {
            Host = host,
            MinX = gray.DpiX,
            MinY = gray.DpiY,
            MaxX = color.DpiX,
            MaxY = color.DpiY,
            GrayMaxX = grayMax.DpiX,
            GrayMaxY = grayMax.DpiY,
        };
    }

    public async Task<ScanResult> ScanAsync(string host, ScanRequest request)
    {
        // The same mode string is used for the lease and for the scan command, so the two agree.
        var mode = BrotherScanProtocol.ColorMode(request.ColorMode);
        Directory.CreateDirectory(request.OutputDirectory);
        // JPEG brut du scanner d'abord. Les formats supplémentaires en sont dérivés ensuite,
        // jamais pendant la lecture.
        var rawPath = Path.Combine(request.OutputDirectory, ScanFileNames.Build(request.Preview, ".jpg"));

        // Ten-minute budget for the whole acquisition. Connect, banner and lease calls link their
        // own shorter timeouts to this token, while the page read uses it alone.
        using var overall = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        try
        {
            using var client = await ConnectAsync(host, overall.Token);
            var stream = client.GetStream();
            await ReadBannerAsync(stream, overall.Token);

            request.Progress?.Report(8);
            // The command below must carry the lease's granted resolution and pixel area rather
            // than the requested ones, because the scanner may grant different values.
            var lease = await LeaseOnStreamAsync(stream, request.DpiX, request.DpiY, mode, overall.Token);
            _logger.LogInformation(
                "Acquisition Brother {Host} demandée {AskX}x{AskY}, exécutée {DpiX}x{DpiY}, zone {Width}x{Height} px",
                host, request.DpiX, request.DpiY, lease.DpiX, lease.DpiY, lease.WidthPx, lease.HeightPx);

            var command = BrotherScanProtocol.CreateCommand(
                "X",
                ("R", $"{lease.DpiX},{lease.DpiY}"),
                ("M", mode),
                ("C", "JPEG"),
                ("J", "MID"),
                ("B", "50"),
                ("N", "50"),
                ("A", $"0,0,{lease.WidthPx},{lease.HeightPx}"));
            await stream.WriteAsync(command, overall.Token);
            // The using block closes the file before IsJpeg and the header read reopen it.
            // FileShare.Read lets readers open it while it is being written.
            await using (var file = new FileStream(rawPath, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024, useAsync: true))
            {
                await ReadPageAsync(stream, file, lease.WidthPx, lease.HeightPx, request.Progress, overall.Token);
            }
            request.Progress?.Report(100);

            // Only the first two bytes are checked, against the JPEG start marker FF D8. This
            // InvalidOperationException skips the wrapping catch, but the bare catch still deletes
            // the file.
            if (!IsJpeg(rawPath))
            {
                throw new InvalidOperationException("Le scanner n'a pas renvoyé une image JPEG.");
            }

            // The nullable header value is passed through to the result unchanged. Conversion
            // relies on the lease resolution instead.
            var fileDpi = ImageHeaderDpi.TryRead(rawPath);
            var result = await ExportIfNeededAsync(rawPath, request, fileDpi, lease);
            _logger.LogInformation("Fichier Brother écrit, dpi d'en-tête : {Dpi}", fileDpi);
            return result;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // Any exception that is not an InvalidOperationException, such as a timeout or socket
            // error, removes the partial JPEG and is rethrown wrapped in a generic
            // InvalidOperationException. InvalidOperationExceptions go to the next catch
            // unchanged.
            DeleteQuietly(rawPath);
            _logger.LogError(ex, "Acquisition Brother interrompue");
            throw new InvalidOperationException("L'acquisition réseau a été interrompue.", ex);
        }
        catch
        {
            DeleteQuietly(rawPath);
            throw;
        }
    }

    private static async Task<ScanResult> ExportIfNeededAsync(string jpegPath, ScanRequest request, int? fileDpi, BrotherLease lease)
    {
        // Previews and formats that are not derived keep the scanner's JPEG as both the result and
        // the displayed file, with no conversion.
        if (request.Preview || !ScanFormats.IsDerived(request.FormatId))
        {
            return new ScanResult
            {
                FilePath = jpegPath,
                RequestedDpiX = request.DpiX,
                RequestedDpiY = request.DpiY,
                FileDpi = fileDpi,
                DisplayPath = jpegPath,
            };
        }

        // First throws if the format id is absent from the Brother list. The exported file gets a
        // non-preview name with that format's extension.
        var descriptor = ScanFormats.Brother.First(item => item.Id == request.FormatId);
        var exported = Path.Combine(request.OutputDirectory, ScanFileNames.Build(false, descriptor.Extension));
        try
        {
            // Conversion uses the lease resolution, the one the scanner applied. Only after it
            // succeeds is the JPEG moved into the preview folder, overwriting a file of the same
            // name, to serve as the display image.
            await ScanExporter.ExportAsync(jpegPath, exported, descriptor.Id, lease.DpiX, lease.DpiY);
            // Le JPEG d'origine est rangé avec les aperçus.
            Directory.CreateDirectory(AppPaths.Preview);
            var coverPath = Path.Combine(AppPaths.Preview, Path.GetFileName(jpegPath));
            File.Move(jpegPath, coverPath, overwrite: true);
            return new ScanResult
            {
                FilePath = exported,
                RequestedDpiX = request.DpiX,
                RequestedDpiY = request.DpiY,
                FileDpi = fileDpi,
                DisplayPath = coverPath,
            };
        }
        catch
        {
            // Removes a half-written export. The raw JPEG is left in place for the catch in
            // ScanAsync to delete.
            DeleteQuietly(exported);
            throw;
        }
    }

    private static async Task<BrotherLease> LeaseOnStreamAsync(
        NetworkStream stream,
        int dpiX,
        int dpiY,
        string mode,
        CancellationToken cancellationToken)
    {
        var command = BrotherScanProtocol.CreateCommand(
            "I",
            ("R", $"{dpiX},{dpiY}"),
            ("M", mode));
        await stream.WriteAsync(command, cancellationToken);

        var response = new byte[512];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        // A single read of at most 512 bytes within five seconds is treated as the whole reply. A
        // failed parse or a null lease throws, and ProbeAsync does not retry it because the
        // message lacks the busy word.
        var read = await stream.ReadAsync(response.AsMemory(0, response.Length), linked.Token);
        if (!BrotherScanProtocol.TryParseLease(response.AsSpan(0, read), out var lease) || lease is null)
        {
            throw new InvalidOperationException("Le scanner n'a pas indiqué de résolution utilisable.");
        }
        return lease;
    }

    private static async Task<TcpClient> ConnectAsync(string host, CancellationToken cancellationToken)
    {
        // Only literal IPv4 addresses in private ranges pass. Host names fail because TryParse
        // does not resolve them.
        if (!IPAddress.TryParse(host, out var address) || !IsLan(address))
        {
            throw new InvalidOperationException("Adresse du scanner refusée.");
        }

        var client = new TcpClient();
        try
        {
            // Four-second connect limit, linked to the caller's token; whichever fires first
            // aborts the connect.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            await client.ConnectAsync(address, 54921, linked.Token);
            client.NoDelay = true;
            client.ReceiveTimeout = 120_000;
            client.SendTimeout = 8_000;
            return client;
        }
        catch
        {
            // The client is disposed here because the caller never receives it. On success, the
            // caller's using block owns it.
            client.Dispose();
            throw;
        }
    }

    private async Task ReadBannerAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var banner = new byte[128];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        // One read of up to 128 bytes within four seconds, and the banner is judged only on what
        // arrived in it.
        var read = await stream.ReadAsync(banner.AsMemory(0, banner.Length), linked.Token);
        // Sans cette trace, tout échec d'accord au démarrage est indécidable.
        var text = Encoding.ASCII.GetString(banner, 0, read);
        var preview = Convert.ToHexString(banner, 0, Math.Min(read, 32));
        _logger.LogInformation("Bannière Brother ({Count} octets) : {Hex}", read, preview);
        // The busy check runs first, and its message contains the word that the ProbeAsync filter
        // looks for, which makes this the failure that gets retried.
        if (text.Contains("-NG 401", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Le scanner est occupé.");
        }
        // Any other banner without +OK, including an empty read, counts as no answer.
        if (!text.Contains("+OK", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Le scanner n'a pas répondu.");
        }
    }

    private static async Task ReadPageAsync(
        NetworkStream stream,
        Stream file,
        int width,
        int height,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        // Each packet starts with a two-byte header. A non-terminal packet is followed by ten more
        // bytes, whose last two give the payload length in little-endian order, so one payload
        // holds at most 65,535 bytes. For example, rest[8]=0x00 and rest[9]=0x10 give 4096.
        var header = new byte[2];
        var rest = new byte[10];
        long total = 0;
        var shown = 0;
        while (true)
        {
            await stream.ReadExactlyAsync(header, cancellationToken);
            var type = header[0];
            // 0x80 et 0x82 terminent la page.
            var end = type is 0x80 or 0x82;
            if (end)
            {
                return;
            }

            await stream.ReadExactlyAsync(rest, cancellationToken);
            var payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(rest.AsSpan(8));
            if (payloadLength == 0)
            {
                // Un paquet d'état sans données ne dit pas le bout de la page.
                continue;
            }
            // The cap is checked before the payload is allocated and read, so an oversized page
            // stops without writing the extra bytes.
            total += payloadLength;
            if (total > MaxPageBytes)
            {
                throw new InvalidOperationException("La page dépasse la taille admise.");
            }
            var payload = new byte[payloadLength];
            await stream.ReadExactlyAsync(payload, cancellationToken);
            await file.WriteAsync(payload, cancellationToken);
            var percent = ScanThroughput.Percent(total, width, height);
            // Progress is reported only when the computed percentage changes, not once per packet.
            if (percent != shown)
            {
                shown = percent;
                progress?.Report(percent);
            }
        }
    }

    private static bool IsJpeg(string path)
    {
        Span<byte> signature = stackalloc byte[2];
        using var stream = File.OpenRead(path);
        // A file shorter than two bytes makes Read return less than 2, so it counts as not JPEG.
        return stream.Read(signature) == 2 && signature[0] == 0xFF && signature[1] == 0xD8;
    }

    private static bool IsLan(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10
            || (bytes[0] == 192 && bytes[1] == 168)
            || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }

    private static void DeleteQuietly(string path)
    {
        // Only IOException is swallowed. A missing file is skipped by the Exists check.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }
}
