// ONVIF ネットワークカメラの代役（スタブ）。本物のカメラはここでは手に入らないので、127.0.0.1 上で
// WS-Discovery の Probe に答え、/onvif/ で GetCapabilities・GetProfiles・GetStreamUri に答え（UsernameToken の
// ダイジェストを検査）、テスト映像を libvlc の HTTP（MPEG-TS）配信で流す。
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using LibVLCSharp.Shared;

namespace OnvifCamera;

public static class Program
{
    public static void Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        var server = CameraServer.Start(int.Parse(Arg("--cameras", "2")), int.Parse(Arg("--port", "8081")),
            Arg("--user", "admin"), Arg("--password", "admin"));
        server.StartVideo();
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class CameraServer : IDisposable
{
    private const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly string[] Patterns =
        { "testsrc", "testsrc2", "smptebars", "rgbtestsrc", "pal75bars", "yuvtestsrc", "smptehdbars", "cellauto" };

    private readonly HttpListener _http = new();
    private readonly UdpClient _udp = new();
    private readonly List<IDisposable> _video = new();
    private readonly int _count, _port;
    private readonly string _user, _password;

    private CameraServer(int count, int port, string user, string password)
    {
        (_count, _port, _user, _password) = (count, port, user, password);
    }

    /// <summary>SOAP と WS-Discovery を始める（映像はまだ）。</summary>
    public static CameraServer Start(int cameras, int port, string user, string password)
    {
        var s = new CameraServer(cameras, port, user, password);
        for (var i = 0; i < cameras; i++) s._http.Prefixes.Add($"http://127.0.0.1:{port + i}/onvif/");
        s._http.Start();
        _ = s.ServeHttpAsync();

        s._udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        s._udp.Client.Bind(new IPEndPoint(IPAddress.Any, 3702));
        s._udp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Loopback);
        _ = s.ServeDiscoveryAsync();
        Console.WriteLine($"カメラ {cameras} 台: 127.0.0.1:{port}–{port + cameras - 1}, ユーザー {user}");
        return s;
    }

    public static string Name(int camera) => $"カメラ {camera + 1}";

    /// <summary>カメラが報告するストリーム URI（カメラ自身の名前で、localhost）。</summary>
    public string StreamUri(int camera, bool main) =>
        $"http://localhost:{_port + 1000 + 2 * camera + (main ? 0 : 1)}/{(main ? "main" : "sub")}";

    /// <summary>カメラごとに ffmpeg の lavfi でテスト映像を作り、libvlc の HTTP 出力で繰り返し配信する。</summary>
    public void StartVideo()
    {
        Core.Initialize();
        var vlc = new LibVLC();
        _video.Add(vlc);
        var dir = Path.Combine(Path.GetTempPath(), "OnvifCamera");
        Directory.CreateDirectory(dir);
        for (var cam = 0; cam < _count; cam++)
        {
            foreach (var main in new[] { true, false })
            {
                var clip = Path.Combine(dir, $"cam{cam + 1}_{(main ? "main" : "sub")}.mp4");
                var size = main ? "960x540" : "320x180";
                using (var ff = Process.Start(new ProcessStartInfo("ffmpeg",
                    $"-y -loglevel error -f lavfi -i {Patterns[cam % Patterns.Length]}=size={size}:rate=15 -t 20 " +
                    $"-c:v libx264 -preset veryfast -pix_fmt yuv420p -g 15 \"{clip}\"") { UseShellExecute = false })!)
                    ff.WaitForExit();
                var dst = new Uri(StreamUri(cam, main));
                var media = new Media(vlc, clip, FromType.FromPath,
                    $":sout=#std{{access=http,mux=ts,dst=127.0.0.1:{dst.Port}{dst.AbsolutePath}}}", ":sout-keep", ":input-repeat=65535");
                var player = new MediaPlayer(media);
                player.Play();
                _video.Add(player);
                _video.Add(media);
                Console.WriteLine($"{Name(cam)}: {dst}");
            }
        }
    }

    public void Dispose()
    {
        _http.Close();
        _udp.Close();
        foreach (var v in Enumerable.Reverse(_video)) v.Dispose();
    }

    // ==================== WS-Discovery ====================

    private async Task ServeDiscoveryAsync()
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            XDocument probe;
            try { probe = XDocument.Parse(Encoding.UTF8.GetString(r.Buffer)); }
            catch (System.Xml.XmlException) { continue; }
            if (BodyOperation(probe) != "Probe") continue;
            var relatesTo = Find(probe, "MessageID")?.Value ?? "";
            for (var cam = 0; cam < _count; cam++)
            {
                var scopes = $"onvif://www.onvif.org/name/{Uri.EscapeDataString(Name(cam))} " +
                             $"onvif://www.onvif.org/hardware/{Uri.EscapeDataString($"StandIn Cam {cam + 1}")}";
                var reply = $"""
                    <?xml version="1.0" encoding="UTF-8"?>
                    <e:Envelope xmlns:e="{Soap}" xmlns:w="http://schemas.xmlsoap.org/ws/2004/08/addressing"
                                xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery" xmlns:dn="http://www.onvif.org/ver10/network/wsdl">
                      <e:Header>
                        <w:MessageID>uuid:{Guid.NewGuid()}</w:MessageID>
                        <w:RelatesTo>{relatesTo}</w:RelatesTo>
                        <w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</w:Action>
                      </e:Header>
                      <e:Body><d:ProbeMatches><d:ProbeMatch>
                        <w:EndpointReference><w:Address>urn:uuid:{new Guid(cam + 1, 0, 0, new byte[8])}</w:Address></w:EndpointReference>
                        <d:Types>dn:NetworkVideoTransmitter</d:Types>
                        <d:Scopes>{scopes}</d:Scopes>
                        <d:XAddrs>http://127.0.0.1:{_port + cam}/onvif/device_service</d:XAddrs>
                        <d:MetadataVersion>1</d:MetadataVersion>
                      </d:ProbeMatch></d:ProbeMatches></e:Body>
                    </e:Envelope>
                    """;
                var bytes = Encoding.UTF8.GetBytes(reply);
                await _udp.SendAsync(bytes, bytes.Length, r.RemoteEndPoint);
            }
        }
    }

    // ==================== SOAP ====================

    private async Task ServeHttpAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        var cam = ctx.Request.LocalEndPoint.Port - _port;
        string body;
        int status = 200;
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var request = XDocument.Parse(reader.ReadToEnd());
            if (!Authorized(request))
                (status, body) = (400, Fault("ter:NotAuthorized", "Sender not Authorized"));
            else (status, body) = BodyOperation(request) switch
            {
                "GetCapabilities" => (200, $"""
                    <tds:GetCapabilitiesResponse><tds:Capabilities><tt:Media>
                      <tt:XAddr>http://127.0.0.1:{_port + cam}/onvif/media_service</tt:XAddr>
                    </tt:Media></tds:Capabilities></tds:GetCapabilitiesResponse>
                    """),
                "GetProfiles" => (200, $"""
                    <trt:GetProfilesResponse>
                      <trt:Profiles token="Profile_1" fixed="true"><tt:Name>MainStream</tt:Name></trt:Profiles>
                      <trt:Profiles token="Profile_2" fixed="true"><tt:Name>SubStream</tt:Name></trt:Profiles>
                    </trt:GetProfilesResponse>
                    """),
                "GetStreamUri" => Find(request, "ProfileToken")?.Value.Trim() switch
                {
                    "Profile_1" => (200, MediaUri(StreamUri(cam, true))),
                    "Profile_2" => (200, MediaUri(StreamUri(cam, false))),
                    _ => (400, Fault("ter:NoProfile", "The requested profile token does not exist")),
                },
                var op => (400, Fault("ter:ActionNotSupported", $"{op} is not supported")),
            };
        }
        catch (System.Xml.XmlException ex)
        {
            (status, body) = (400, Fault("ter:WellFormed", ex.Message));
        }

        var bytes = Encoding.UTF8.GetBytes($"""
            <?xml version="1.0" encoding="UTF-8"?>
            <s:Envelope xmlns:s="{Soap}" xmlns:tds="http://www.onvif.org/ver10/device/wsdl"
                        xmlns:trt="http://www.onvif.org/ver10/media/wsdl" xmlns:tt="http://www.onvif.org/ver10/schema"
                        xmlns:ter="http://www.onvif.org/ver10/error">
              <s:Body>{body}</s:Body>
            </s:Envelope>
            """);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private static string MediaUri(string uri) => $"""
        <trt:GetStreamUriResponse><trt:MediaUri>
          <tt:Uri>{uri}</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect>
          <tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout>
        </trt:MediaUri></trt:GetStreamUriResponse>
        """;

    private static string Fault(string subcode, string reason) => $"""
        <s:Fault>
          <s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>{subcode}</s:Value></s:Subcode></s:Code>
          <s:Reason><s:Text xml:lang="en">{reason}</s:Text></s:Reason>
        </s:Fault>
        """;

    /// <summary>UsernameToken の PasswordDigest = Base64(SHA1(nonce + created + password)) を照合する。</summary>
    private bool Authorized(XDocument request)
    {
        var token = Find(request, "UsernameToken");
        if (token is null || Find(token, "Username")?.Value != _user) return false;
        try
        {
            var nonce = Convert.FromBase64String(Find(token, "Nonce")?.Value ?? "");
            var created = Encoding.UTF8.GetBytes((Find(token, "Created")?.Value ?? "") + _password);
            using var sha = SHA1.Create();
            return Convert.ToBase64String(sha.ComputeHash(nonce.Concat(created).ToArray())) == Find(token, "Password")?.Value;
        }
        catch (FormatException) { return false; }
    }

    private static XElement? Find(XContainer x, string localName) =>
        x.Descendants().FirstOrDefault(e => e.Name.LocalName == localName);

    private static string? BodyOperation(XDocument doc) =>
        doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body")?.Elements().FirstOrDefault()?.Name.LocalName;
}
