/*
 * Talks to an ONVIF camera over SOAP 1.2 to list its media profiles and to get an RTSP stream URI
 * for one of them. Each public call first resolves the media service address through
 * GetCapabilities on the device service and caches it in the instance. It then posts the request
 * through CallAsync, which wraps the body in an envelope with an optional UsernameToken header.
 * CallAsync turns SOAP faults, HTTP errors and unparsable replies into IOException. All instances
 * share one HttpClient with a 10-second timeout. Replies are read by local element name, so
 * namespace prefixes in the camera's XML don't matter.
 */
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace OnvifViewer.Onvif;

/// <summary>カメラのプロファイル（トークンと名前）。</summary>
public sealed record OnvifProfile(string Token, string Name)
{
    /// <summary>
    /// Combo boxes display this text, so a profile with no name shows only its token; SettingsPage
    /// compares a box's text with this string to tell a picked item from typed text.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Name) ? Token : $"{Token}（{Name}）";
}

/// <summary>
/// ONVIF の SOAP 1.2 呼び出し（GetCapabilities / GetProfiles / GetStreamUri）。
/// ユーザー名があれば WS-Security UsernameToken（PasswordDigest）を付ける。
/// </summary>
public sealed class OnvifClient
{
    /// <summary>
    /// One client serves every instance in the process, so its default headers are set only once,
    /// here.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // 呼び出しはまれなので接続は使い回さない（カメラが閉じた接続の再利用で止まることがある）
        http.DefaultRequestHeaders.ConnectionClose = true;
        return http;
    }

    private readonly string _deviceUrl;
    private readonly string _user;
    private readonly string _password;
    /// <summary>
    /// Stays null until MediaUrlAsync first resolves it, then is reused for the life of the
    /// instance; a camera that moves its media service needs a new client.
    /// </summary>
    private string? _mediaUrl;

    public OnvifClient(string host, int port, string user, string password)
    {
        // Only host and port vary; the device service path is the fixed ONVIF default, and plain
        // HTTP is used.
        _deviceUrl = $"http://{host}:{port}/onvif/device_service";
        _user = user;
        _password = password;
    }

    public async Task<List<OnvifProfile>> GetProfilesAsync(CancellationToken ct)
    {
        var reply = await CallAsync(await MediaUrlAsync(ct),
            """<GetProfiles xmlns="http://www.onvif.org/ver10/media/wsdl"/>""", ct);
        // Every element named Profiles anywhere in the reply becomes a profile, in document order.
        // A missing token attribute or a missing Name child becomes an empty string instead of
        // failing.
        return reply.Descendants().Where(e => e.Name.LocalName == "Profiles")
            .Select(p => new OnvifProfile((string?)p.Attribute("token") ?? "",
                p.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value ?? ""))
            .ToList();
    }

    public async Task<string> GetStreamUriAsync(string profileToken, CancellationToken ct)
    {
        // The token is XML-escaped before it is spliced into the body; the RTP-Unicast over RTSP
        // setup asks for an rtsp URL.
        var reply = await CallAsync(await MediaUrlAsync(ct),
            $"""
            <GetStreamUri xmlns="http://www.onvif.org/ver10/media/wsdl" xmlns:tt="http://www.onvif.org/ver10/schema">
              <StreamSetup><tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport></StreamSetup>
              <ProfileToken>{SecurityElement.Escape(profileToken)}</ProfileToken>
            </GetStreamUri>
            """, ct);
        // Looks for a Uri element directly under a MediaUri element; a reply without one throws
        // InvalidDataException.
        return Child(reply, "MediaUri", "Uri") ?? throw new InvalidDataException("GetStreamUri の応答に URI がありません");
    }

    /// <summary>GetCapabilities(Media) でメディアサービスのアドレスを得る（一度だけ）。</summary>
    private async Task<string> MediaUrlAsync(CancellationToken ct)
    {
        if (_mediaUrl is null)
        {
            var reply = await CallAsync(_deviceUrl,
                """<GetCapabilities xmlns="http://www.onvif.org/ver10/device/wsdl"><Category>Media</Category></GetCapabilities>""", ct);
            // The XAddr under Media is the media endpoint. When it is absent nothing is cached, so
            // the next call asks the camera again.
            _mediaUrl = Child(reply, "Media", "XAddr") ?? throw new InvalidDataException("カメラがメディアサービスを持っていません");
        }
        return _mediaUrl;
    }

    /// <summary>
    /// Returns the trimmed text of the first element named child that is a direct child of any
    /// element named parent, matching local names only; returns null when there is none.
    /// </summary>
    private static string? Child(XDocument doc, string parent, string child) =>
        doc.Descendants().Where(e => e.Name.LocalName == parent)
            .SelectMany(e => e.Elements()).FirstOrDefault(e => e.Name.LocalName == child)?.Value.Trim();

    private async Task<XDocument> CallAsync(string url, string body, CancellationToken ct)
    {
        // Header and body are inserted as raw XML, so body must already be well-formed and
        // escaped. The s prefix declared here is also the one SecurityHeader uses for
        // mustUnderstand.
        var envelope = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope">
              <s:Header>{SecurityHeader()}</s:Header>
              <s:Body>{body}</s:Body>
            </s:Envelope>
            """;
        HttpResponseMessage res;
        try
        {
            res = await Http.PostAsync(url, new StringContent(envelope, Encoding.UTF8, "application/soap+xml"), ct);
        }
        catch (HttpRequestException ex)
        {
            // Only connection-level failures are rewrapped here. A timeout from HttpClient
            // surfaces as a cancellation exception, not as IOException.
            throw new IOException($"{url} に接続できません: {ex.GetBaseException().Message}", ex);
        }
        using (res)
        {
            // The body is read even when the status is not a success, because a SOAP fault can
            // arrive with an error status; a fault's reason takes precedence over the status line.
            var text = await res.Content.ReadAsStringAsync();
            XDocument? doc = null;
            // A body that is not XML leaves doc null and is reported below using the HTTP status.
            try { doc = XDocument.Parse(text); } catch (System.Xml.XmlException) { }
            var fault = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
            if (fault is not null)
            {
                // Uses the first Text element inside the fault; when there is none, all text
                // content of the fault is used.
                var reason = fault.Descendants().FirstOrDefault(e => e.Name.LocalName == "Text")?.Value;
                throw new IOException("カメラがエラーを返しました: " + (reason ?? fault.Value).Trim());
            }
            // A success status whose body failed to parse also ends up here and is reported with
            // that status.
            if (!res.IsSuccessStatusCode || doc is null)
                throw new IOException($"カメラがエラーを返しました: HTTP {(int)res.StatusCode} {res.ReasonPhrase}");
            return doc;
        }
    }

    private string SecurityHeader()
    {
        // With no user name, no Security element is sent and the header stays empty.
        if (string.IsNullOrEmpty(_user)) return "";
        // A fresh 16-byte random nonce and the current UTC time, written to the millisecond, go
        // into the digest, so each request carries a different password digest.
        var nonce = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(nonce);
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        return $"""
            <Security s:mustUnderstand="1" xmlns="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd">
              <UsernameToken>
                <Username>{SecurityElement.Escape(_user)}</Username>
                <Password Type="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest">{PasswordDigest(nonce, created, _password)}</Password>
                <Nonce EncodingType="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary">{Convert.ToBase64String(nonce)}</Nonce>
                <Created xmlns="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd">{created}</Created>
              </UsernameToken>
            </Security>
            """;
    }

    /// <summary>Base64(SHA1(nonce + created + password))。</summary>
    private static string PasswordDigest(byte[] nonce, string created, string password)
    {
        // The digest input is the raw nonce bytes followed by the UTF-8 bytes of created
        // concatenated with password. The base64 nonce and the same created string are sent
        // alongside it so the digest can be recomputed.
        using var sha = SHA1.Create();
        return Convert.ToBase64String(sha.ComputeHash(
            nonce.Concat(Encoding.UTF8.GetBytes(created + password)).ToArray()));
    }
}
