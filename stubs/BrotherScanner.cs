// Stand-in for a Brother network scanner (a device, not rebuilt): it answers on port 54921 as
// BrotherScanClient expects, so that the client's probe and scan run for real in the tests.
namespace FenbeTia.Stubs;

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

public sealed class BrotherScanner : IDisposable
{
    public const int Port = 54921;
    private const int ColorMaximum = 600;
    private const int GrayMaximum = 1200;
    private const int MaxPacket = 65_535;

    private readonly TcpListener _listener;
    private readonly string _jpegPath;
    private readonly int _busyConnections;
    private readonly CancellationTokenSource _stop = new();
    private int _connections;

    /// <summary>Listens on the address; the first busyConnections connections get the busy banner.</summary>
    public BrotherScanner(IPAddress address, string jpegPath, int busyConnections = 0)
    {
        _jpegPath = jpegPath;
        _busyConnections = busyConnections;
        _listener = new TcpListener(address, Port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Connections => Volatile.Read(ref _connections);

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }
            _ = ServeAsync(client, Interlocked.Increment(ref _connections));
        }
    }

    private async Task ServeAsync(TcpClient client, int connection)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                if (connection <= _busyConnections)
                {
                    await stream.WriteAsync("-NG 401\r\n"u8.ToArray(), _stop.Token);
                    return;
                }
                await stream.WriteAsync("+OK 200\r\n"u8.ToArray(), _stop.Token);
                while (await ReadRequestAsync(stream) is { } request)
                {
                    if (request.Command == 'I')
                        await stream.WriteAsync(Lease(request.Fields), _stop.Token);
                    else if (request.Command == 'X')
                        await SendPageAsync(stream);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException)
            {
            }
        }
    }

    /// <summary>ESC, the command letter, LF, then Key=Value LF lines up to the byte 0x80; null at the end of the stream.</summary>
    private async Task<(char Command, Dictionary<string, string> Fields)?> ReadRequestAsync(NetworkStream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, _stop.Token) == 0)
                return null;
            if (one[0] == 0x80)
                break;
            bytes.Add(one[0]);
        }
        var lines = Encoding.ASCII.GetString(bytes.ToArray()).TrimStart('\x1B').Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var fields = lines.Skip(1).Select(line => line.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        return (lines[0][0], fields);
    }

    /// <summary>The requested resolution capped at this mode's maximum, and the A4 area at that resolution.</summary>
    private static byte[] Lease(Dictionary<string, string> fields)
    {
        var maximum = fields["M"] == "CGRAY" ? ColorMaximum : GrayMaximum;
        var asked = fields["R"].Split(',').Select(int.Parse).ToArray();
        var dpiX = Math.Min(asked[0], maximum);
        var dpiY = Math.Min(asked[1], maximum);
        var widthPx = (int)Math.Round(210 / 25.4 * dpiX);
        var heightPx = (int)Math.Round(297 / 25.4 * dpiY);
        var text = Encoding.ASCII.GetBytes($"{dpiX},{dpiY},1,210,{widthPx},297,{heightPx}");
        var reply = new byte[2 + text.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(reply, (ushort)text.Length);
        text.CopyTo(reply, 2);
        return reply;
    }

    /// <summary>The JPEG in packets: a 12-byte header whose bytes 10-11 give the payload length, then an end packet.</summary>
    private async Task SendPageAsync(NetworkStream stream)
    {
        var jpeg = await File.ReadAllBytesAsync(_jpegPath, _stop.Token);
        for (var offset = 0; offset < jpeg.Length; offset += MaxPacket)
        {
            var length = Math.Min(MaxPacket, jpeg.Length - offset);
            var header = new byte[12];
            header[0] = 0x64;
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10), (ushort)length);
            await stream.WriteAsync(header, _stop.Token);
            await stream.WriteAsync(jpeg.AsMemory(offset, length), _stop.Token);
        }
        await stream.WriteAsync(new byte[] { 0x80, 0x00 }, _stop.Token);
    }
}
