/*
 * Runs the scan client against the BrotherScanner listener from the stubs, which caps each
 * requested resolution at 600 dpi for the CGRAY mode and 1200 otherwise and sends a JPEG file in
 * packets. Each test opens its own listener on Host and port 54921 and closes it through using;
 * the tests can share the port because xUnit runs the tests of one class one after another by
 * default.
 */
using System.Net;
using FenbeTia.Scanning;
using FenbeTia.Services;
using FenbeTia.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace FenbeTia.Tests;

// The stand-in listens on the private address that the README's test command adds to the
// loopback of the tests' own network namespace.
public class BrotherScanTests
{
    /// <summary>
    /// The variable is read once, when the class is first used; if it is unset, the exception
    /// thrown from this static initializer reaches every test wrapped in a
    /// TypeInitializationException.
    /// </summary>
    static readonly IPAddress Host = IPAddress.Parse(
        Environment.GetEnvironmentVariable("FENBETIA_BROTHER_HOST")
        ?? throw new InvalidOperationException("FENBETIA_BROTHER_HOST n'est pas défini : lancer la commande de test du README."));

    /// <summary>
    /// Page states 300 dpi in its header, which is what the JPEG test's FileDpi expects; Gray
    /// states no density.
    /// </summary>
    static readonly string Page = Path.Combine(AppContext.BaseDirectory, "data", "page-300dpi.jpg");
    static readonly string Gray = Path.Combine(AppContext.BaseDirectory, "data", "gray-nodpi.jpg");

    static BrotherScanClient Client() => new(NullLogger<BrotherScanClient>.Instance);

    /// <summary>
    /// Each request gets a fresh temporary directory, so the PDF test can require that its result
    /// is the only file there.
    /// </summary>
    static ScanRequest Request(string formatId, IProgress<int>? progress = null) => new()
    {
        DeviceId = "brother",
        Source = ScanSourceKind.Feeder,
        DpiX = 150,
        DpiY = 150,
        ColorMode = 3,
        FormatId = formatId,
        OutputDirectory = Directory.CreateTempSubdirectory().FullName,
        Progress = progress,
    };

    sealed class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = [];
        /// <summary>
        /// The lock guards the list in case reports arrive on another thread; the tests read Values
        /// only after the scan has finished.
        /// </summary>
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task ProbeReadsTheGrantedRangesAndOffersThemAsOneSource()
    {
        using var scanner = new BrotherScanner(Host, Page);
        var profile = await Client().ProbeAsync(Host.ToString());

        // 600 and 1200 are the listener's ColorMaximum and GrayMaximum, the caps its lease
        // applies.
        Assert.Equal((100, 100, 600, 600, 1200, 1200),
            (profile.MinX, profile.MinY, profile.MaxX, profile.MaxY, profile.GrayMaxX, profile.GrayMaxY));
        var source = profile.ToSource();
        Assert.Equal(ScanSourceKind.Feeder, source.Kind);
        Assert.Equal([100, 150, 200, 300, 600], source.Horizontal.Values!);
        Assert.Equal([100, 150, 200, 300, 600, 1200], source.GrayscaleVertical!.Values!);
        Assert.Equal([3, 2], source.ColorModes.Select(mode => mode.Value));
        Assert.Equal(ScanFormats.Brother, source.Formats);
    }

    [Fact]
    public async Task JpegScanWritesThePageAsSentWithRisingProgress()
    {
        using var scanner = new BrotherScanner(Host, Page);
        var progress = new Recorder();
        var result = await Client().ScanAsync(Host.ToString(), Request("image/jpeg", progress));

        Assert.Equal(File.ReadAllBytes(Page), File.ReadAllBytes(result.FilePath));
        Assert.Equal(result.FilePath, result.DisplayPath);
        Assert.Equal(300, result.FileDpi);
        Assert.Equal(100, progress.Values[^1]);
        // Being equal to its own sorted copy means the reports never fall; more than three
        // distinct values means progress is reported during the transfer, not only at its ends.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.True(progress.Values.Distinct().Count() > 3, string.Join(",", progress.Values));
    }

    [Fact]
    public async Task PdfScanLeavesThePdfAndMovesTheJpegToPreviews()
    {
        using var scanner = new BrotherScanner(Host, Page);
        var request = Request("application/pdf");
        var result = await Client().ScanAsync(Host.ToString(), request);

        Assert.Equal([result.FilePath], Directory.GetFiles(request.OutputDirectory));
        Assert.StartsWith("%PDF-1.4", File.ReadAllText(result.FilePath));
        Assert.Equal(AppPaths.Preview, Path.GetDirectoryName(result.DisplayPath));
        Assert.Equal(File.ReadAllBytes(Page), File.ReadAllBytes(result.DisplayPath!));

        // A JPEG that states no resolution is laid out at the 600 dpi granted, not the 1200 asked:
        // its 50 × 40 px make 6 × 4.8 pt.
        scanner.Dispose();
        using var grayScanner = new BrotherScanner(Host, Gray);
        var granted = await Client().ScanAsync(Host.ToString(), Request("application/pdf") with { DpiX = 1200, DpiY = 1200 });
        Assert.Contains("\n6 0 0 4.8 ", File.ReadAllText(granted.FilePath));
    }

    [Fact]
    public async Task BusyScannerIsTriedFourTimesThenTheRefusalReachesTheCaller()
    {
        using var scanner = new BrotherScanner(Host, Page, busyConnections: 4);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client().ProbeAsync(Host.ToString()));
        Assert.Contains("occupé", error.Message);
        // Four connections and no more: the fourth busy reply ends the probe without a fifth
        // attempt.
        Assert.Equal(4, scanner.Connections);
        // The fifth connection is answered: three busy replies are retried into a working probe.
        Assert.Equal(600, (await Client().ProbeAsync(Host.ToString())).MaxX);
    }

    [Fact]
    public async Task AddressesOutsideThePrivateRangesAreRefusedBeforeConnecting()
    {
        // 203.0.113.0/24 is reserved for documentation; the check refuses it before any socket.
        foreach (var host in new[] { "203.0.113.5", "127.0.0.1", "localhost" })
        {
            // The loopback literal and the name localhost get the same exact message as the public
            // address.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Client().ProbeAsync(host));
            Assert.Equal("Adresse du scanner refusée.", error.Message);
        }
    }

    [Fact]
    public void LeaseNeedsSevenPositiveNumbers()
    {
        // Matches the listener's reply layout: a 16-bit little-endian length, whose high byte is 0
        // for text under 256 bytes, then the ASCII text.
        static byte[] Reply(string text) => [(byte)text.Length, 0, .. System.Text.Encoding.ASCII.GetBytes(text)];

        // These are the numbers the listener sends for 300 × 200 dpi: 210 / 25.4 × 300 ≈ 2480.3
        // rounds to 2480, and 297 / 25.4 × 200 ≈ 2338.6 rounds to 2339.
        Assert.True(BrotherScanProtocol.TryParseLease(Reply("300,200,1,210,2480,297,2339"), out var lease));
        Assert.Equal((300, 200, 2480, 2339), (lease!.DpiX, lease.DpiY, lease.WidthPx, lease.HeightPx));
        // A single byte is shorter than the length prefix; the later replies fail on four numbers,
        // a non-number and a zero width.
        Assert.False(BrotherScanProtocol.TryParseLease([7], out _));
        Assert.False(BrotherScanProtocol.TryParseLease(Reply("300,300,1,210"), out _));
        Assert.False(BrotherScanProtocol.TryParseLease(Reply("300,abc,1,210,2480,297,3508"), out _));
        Assert.False(BrotherScanProtocol.TryParseLease(Reply("300,300,1,210,0,297,3508"), out _));
    }
}
