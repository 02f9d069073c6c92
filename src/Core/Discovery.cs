/*
 * Lets a tablet find the till on the local network over UDP. The till runs a background loop that
 * answers only a query whose text carries the same key tag, replying with the mobile server's
 * port. The tablet sends that query to every broadcast address it can work out, repeating until an
 * answer arrives or the time runs out. `StartResponder` and `StopResponder` share the static
 * socket and the `_running` flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ObdeTec.Server;

namespace ObdeTec.Core;

/// <summary>Finds the POS server on the LAN (broadcast over UDP). Only a request that carries
/// the same network key is answered.</summary>
public static class Discovery
{
    private const int UdpPort = 41236;
    private static UdpClient? _listener;
    private static volatile bool _running;

    /// <summary>
    /// The key is trimmed, with null treated as empty, so both sides compute the same tag. The
    /// 16-character hex prefix of the SHA-256 hash is sent instead of the key itself.
    /// </summary>
    private static string Tag(string key)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("obdetec|" + (key ?? "").Trim()))).Substring(0, 16);

    /// <summary>POS side: answer discovery broadcasts that carry this network key.</summary>
    public static void StartResponder()
    {
        // Closes any earlier socket first, so calling start twice leaves one listener.
        StopResponder();
        UdpClient? u = null;
        try
        {
            u = new UdpClient();
            // `ReuseAddress` is set before `Bind` because the option only affects a bind that
            // happens after it.
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            u.Client.Bind(new IPEndPoint(IPAddress.Any, UdpPort));
            _listener = u;
            _running = true;
            Task.Run(() =>
            {
                while (_running)
                {
                    try
                    {
                        IPEndPoint? from = new(IPAddress.Any, 0);
                        byte[] d = u.Receive(ref from);
                        // `NetworkKey` is read for every packet, so a changed key applies without
                        // restarting the responder. Any other payload gets no reply.
                        if (Encoding.UTF8.GetString(d) == "TODOS?|" + Tag(MobileServer.NetworkKey))
                        {
                            byte[] r = Encoding.UTF8.GetBytes("TODOS!|" + MobileServer.Port);
                            u.Send(r, r.Length, from);
                        }
                    }
                    catch
                    {
                        // `StopResponder` closes the socket, which makes the blocking `Receive`
                        // throw. The flag, or a newer responder's socket in its place, then ends
                        // the loop. Other errors just go on to the next packet.
                        if (!_running || _listener != u) break;
                    }
                }
            });
        }
        catch
        {
            // A failed bind, for example when the port is taken, leaves the responder off without
            // raising an error, and the socket is closed.
            u?.Dispose();
            _running = false;
        }
    }

    public static void StopResponder()
    {
        _running = false;
        try { _listener?.Close(); } catch { }
        _listener = null;
    }

    /// <summary>Broadcast addresses of the local subnets, next to the limited broadcast (255.255.255.255).</summary>
    private static List<IPAddress> Broadcasts()
    {
        var outList = new List<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                     && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
            {
                foreach (var a in ni.GetIPProperties().UnicastAddresses)
                {
                    if (a.Address.AddressFamily != AddressFamily.InterNetwork || a.IPv4Mask == null) continue;
                    byte[] ip = a.Address.GetAddressBytes(), mask = a.IPv4Mask.GetAddressBytes();
                    byte[] b = new byte[4];
                    for (int i = 0; i < 4; i++) b[i] = (byte)(ip[i] | ~mask[i]);
                    outList.Add(new IPAddress(b));
                }
            }
        }
        catch { }
        // `Distinct` drops repeats when several interfaces share a subnet.
        return outList.Distinct().ToList();
    }

    /// <summary>Tablet side: broadcast for the POS and return "ip:port", or null if none answered.</summary>
    public static string? Find(string key, int timeoutMs = 4000)
    {
        try
        {
            using var c = new UdpClient(0);
            c.EnableBroadcast = true;
            // The 600 ms receive timeout paces the loop, so the query is sent again about that
            // often until `timeoutMs` has passed.
            c.Client.ReceiveTimeout = 600;
            byte[] q = Encoding.UTF8.GetBytes("TODOS?|" + Tag(key));
            var stop = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < stop)
            {
                foreach (var bc in Broadcasts())
                    try { c.Send(q, q.Length, new IPEndPoint(bc, UdpPort)); } catch { }
                try
                {
                    IPEndPoint? from = new(IPAddress.Any, 0);
                    byte[] r = c.Receive(ref from);
                    string s = Encoding.UTF8.GetString(r);
                    if (s.StartsWith("TODOS!|")) return from!.Address + ":" + s[7..];
                }
                catch (SocketException) { } // receive timed out, retry
            }
        }
        catch { }
        return null;
    }
}
