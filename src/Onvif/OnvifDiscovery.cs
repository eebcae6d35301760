/*
 * Finds ONVIF video devices on the local network with WS-Discovery. ProbeAsync collects every IPv4
 * address on interfaces that are up, not loopback and multicast-capable, and runs one probe per
 * address in parallel. All probes write into one shared dictionary keyed by host and port, so
 * replies seen on several interfaces merge into one entry. Each probe sends the Probe message
 * twice and then parses replies until the timeout or cancellation. The devices are returned sorted
 * by IPv4 address, then by port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using OnvifViewer.Services;

namespace OnvifViewer.Onvif;

/// <summary>ONVIF WS-Discovery で LAN 上のカメラを探す。</summary>
public static class OnvifDiscovery
{
    /// <summary>
    /// Standard WS-Discovery multicast group and port; replies are read on the sending socket.
    /// </summary>
    private static readonly IPEndPoint MulticastEp = new(IPAddress.Parse("239.255.255.250"), 3702);

    /// <summary>
    /// 検索する。複数 NIC に IP がある PC でもカメラを取りこぼさないよう、
    /// 利用可能な各 IPv4 アドレスから個別にマルチキャストを送信して結果を統合する。
    /// </summary>
    public static async Task<List<DiscoveredDevice>> ProbeAsync(
        TimeSpan timeout, CancellationToken ct = default)
    {
        var addrs = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                     && n.SupportsMulticast)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Distinct()
            .ToList();
        // With no usable address, a single probe binds to any address.
        if (addrs.Count == 0) addrs.Add(IPAddress.Any);

        var found = new ConcurrentDictionary<string, DiscoveredDevice>();
        // Each probe catches its own errors, so one failing interface does not stop the others.
        await Task.WhenAll(addrs.Select(a => ProbeOnAsync(a, timeout, found, ct)));

        return found.Values.OrderBy(d => SortKey(d.Address)).ThenBy(d => d.Port).ToList();
    }

    private static async Task ProbeOnAsync(
        IPAddress local, TimeSpan timeout,
        ConcurrentDictionary<string, DiscoveredDevice> found,
        CancellationToken ct)
    {
        try
        {
            // Port 0 lets the system choose a free port on this local address; replies arrive at
            // that port.
            using var udp = new UdpClient(new IPEndPoint(local, 0));
            var bytes = Encoding.UTF8.GetBytes(BuildProbe());
            await udp.SendAsync(bytes, MulticastEp, ct);
            // If cancellation happens during this wait, the probe ends through the outer catch
            // without reading replies.
            await Task.Delay(100, ct);              // UDP はロスするので間を置いて再送
            await udp.SendAsync(bytes, MulticastEp, ct);

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token ends the receive loop either at the timeout or when the caller
            // cancels. Every reply received before then is parsed.
            cts.CancelAfter(timeout);
            while (true)
            {
                UdpReceiveResult r;
                try { r = await udp.ReceiveAsync(cts.Token); }
                catch (OperationCanceledException) { break; }
                TryParse(r.Buffer, found);
            }
        }
        catch (OperationCanceledException) { /* 正常終了 */ }
        catch (Exception ex)
        {
            Logger.Info($"ONVIF検索エラー ({local}): {ex.Message}");
        }
    }

    private static string BuildProbe() =>
        $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <e:Envelope xmlns:e="http://www.w3.org/2003/05/soap-envelope"
                    xmlns:w="http://schemas.xmlsoap.org/ws/2004/08/addressing"
                    xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery"
                    xmlns:dn="http://www.onvif.org/ver10/network/wsdl">
          <e:Header>
            <w:MessageID>uuid:{Guid.NewGuid()}</w:MessageID>
            <w:To e:mustUnderstand="true">urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>
            <w:Action e:mustUnderstand="true">http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action>
          </e:Header>
          <e:Body>
            <d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe>
          </e:Body>
        </e:Envelope>
        """;

    private static void TryParse(byte[] buffer,
        ConcurrentDictionary<string, DiscoveredDevice> found)
    {
        try
        {
            var doc = XDocument.Parse(Encoding.UTF8.GetString(buffer));
            // Elements are matched by local name only, so any namespace prefix works. Only the
            // first XAddrs and the first Scopes element are used.
            var xAddrs = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "XAddrs")?.Value ?? "";
            var scopes = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Scopes")?.Value ?? "";

            // 複数候補からローカルLANに面したアドレスを選ぶ
            var cands = xAddrs.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => Uri.TryCreate(s, UriKind.Absolute, out var u) ? u : null)
                .Where(u => u != null && u.Scheme.StartsWith("http"))
                .Cast<Uri>()
                .ToList();
            var dest = cands.FirstOrDefault(u => u.HostNameType == UriHostNameType.IPv4)
                       ?? cands.FirstOrDefault();
            if (dest == null) return;

            var name = ScopeValue(scopes, "name");
            var hardware = ScopeValue(scopes, "hardware");

            var dev = new DiscoveredDevice(dest.Host, dest.Port, dest.ToString(), name, hardware);
            // A later reply for the same host and port replaces the earlier one.
            found[$"{dest.Host}:{dest.Port}"] = dev;
        }
        catch { /* 壊れた応答は無視 */ }
    }

    private static string ScopeValue(string scopes, string key)
    {
        var prefix = $"onvif://www.onvif.org/{key}/";
        var hit = scopes.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return hit == null ? "" : Uri.UnescapeDataString(hit[prefix.Length..]);
    }

    private static ulong SortKey(string host)
    {
        if (IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return ((ulong)b[0] << 24) | ((ulong)b[1] << 16) | ((ulong)b[2] << 8) | b[3];
        }
        return ulong.MaxValue;
    }
}
