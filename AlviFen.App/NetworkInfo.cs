/*
 * Finds a non-loopback IPv4 address for this machine, first from the outbound UDP route, then from
 * the host's DNS addresses, returning null if neither gives one.
 */
using System.Net;
using System.Net.Sockets;

namespace AlviFen.App;

/// <summary>
/// Resolves the local machine's LAN IPv4 address.
/// </summary>
public static class NetworkInfo
{
    public static string? LocalIp()
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket sends nothing; it only makes the system choose a local
            // address.
            s.Connect("8.8.8.8", 65530);
            if (s.LocalEndPoint is IPEndPoint ep && !IPAddress.IsLoopback(ep.Address)) return ep.Address.ToString();
        }
        catch { }
        try
        {
            foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
                if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) return a.ToString();
        }
        catch { }
        return null;
    }
}
