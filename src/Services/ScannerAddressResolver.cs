namespace FenbeTia.Services;

using System.Net;
using System.Net.Sockets;

/// <summary>Adresse IPv4 du nom réseau d'un périphérique.</summary>
public sealed class ScannerAddressResolver
{
    /// <summary>
    /// The name itself when it is an IPv4 literal, else the first IPv4 address that name
    /// resolution gives; null when there is none or resolution fails.
    /// </summary>
    public string? TryResolve(string name)
    {
        if (IPAddress.TryParse(name, out var literal))
        {
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal.ToString() : null;
        }

        try
        {
            return Dns.GetHostAddresses(name)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)
                ?.ToString();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return null;
        }
    }
}
