using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Needle.Lyrics;

/// <summary>
/// The HTTP client the lyrics lookups share, remembering which IP family each host was last
/// reached over so failures can say it.
/// </summary>
public static class LyricsHttp
{
    private static readonly ConcurrentDictionary<string, string> families = new(StringComparer.OrdinalIgnoreCase);

    public static HttpClient Create() => new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectCallback = async (context, cancel) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(context.DnsEndPoint, cancel);
                families[context.DnsEndPoint.Host] = socket.RemoteEndPoint?.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4";
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        },
    });

    /// <summary>"IPv4" or "IPv6", or null when the host was never reached.</summary>
    public static string? FamilyOf(string host) => families.TryGetValue(host, out var family) ? family : null;
}
