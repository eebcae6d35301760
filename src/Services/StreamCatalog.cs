/*
 * Keeps one lookup task per channel number, built from a snapshot of that channel's settings, so
 * callers share a pending or finished result. RTSP channels use their configured URL for both
 * streams; ONVIF channels ask the camera for its profiles and stream URIs. Reset drops every
 * entry, while Update and Invalidate drop only the given channels. A faulted or cancelled task is
 * replaced on the next GetAsync.
 */
using OnvifViewer.Models;
using OnvifViewer.Onvif;

namespace OnvifViewer.Services;

/// <summary>チャンネルのメイン／サブストリームの URI。</summary>
public sealed record StreamUris(string Main, string Sub);

/// <summary>
/// チャンネルごとのストリーム URI を調べて覚えておく。同じチャンネルへの同時要求は 1 回の問い合わせを共有し、
/// 失敗した結果は覚えない（次の要求で調べ直す）。
/// </summary>
public sealed class StreamCatalog
{
    private readonly object _gate = new();
    private readonly Dictionary<int, Task<StreamUris>> _lookups = new();
    private AppSettings? _settings;

    public void Reset(AppSettings settings)
    {
        lock (_gate) { _settings = settings; _lookups.Clear(); }
    }

    public void Update(AppSettings settings, IEnumerable<int> changedChannels)
    {
        lock (_gate)
        {
            _settings = settings;
            foreach (var ch in changedChannels) _lookups.Remove(ch);
        }
    }

    public void Invalidate(int channel)
    {
        lock (_gate) _lookups.Remove(channel);
    }

    public Task<StreamUris> GetAsync(int channel, CancellationToken ct)
    {
        Task<StreamUris>? task;
        lock (_gate)
        {
            // 失敗した問い合わせは使わず、調べ直す
            if (!_lookups.TryGetValue(channel, out task) || task.IsFaulted || task.IsCanceled)
            {
                // Channel numbers are 1-based indexes into Channels; calling this before Reset or
                // Update throws.
                var cfg = (_settings ?? throw new InvalidOperationException("設定がまだありません"))
                    .Channels[channel - 1].Clone();
                // The lookup runs without the caller's token, so one caller cancelling doesn't
                // cancel a shared lookup; WaitAsync below only ends that caller's wait.
                _lookups[channel] = task = Task.Run(() => LookupAsync(cfg));
            }
        }
        return task.WaitAsync(ct);
    }

    private static async Task<StreamUris> LookupAsync(ChannelSettings c)
    {
        if (c.Mode == ReceiveMode.Rtsp)
        {
            var uri = Compose(c.RtspUrl, null, c);
            return new StreamUris(uri, uri);
        }

        var client = new OnvifClient(c.IpAddress, c.Port, c.UserName, c.Password);
        var profiles = await client.GetProfilesAsync(CancellationToken.None);
        if (profiles.Count == 0) throw new InvalidDataException("カメラにプロファイルがありません");
        var main = c.MainProfile.Length > 0 ? c.MainProfile : profiles[0].Token;
        // A blank profile setting means automatic choice. With a single profile, main and sub both
        // use it; otherwise sub defaults to the second profile.
        var sub = c.SubProfile.Length > 0 ? c.SubProfile : profiles[Math.Min(1, profiles.Count - 1)].Token;
        // null keeps whatever host the camera reported in its stream URI.
        var host = c.RtspHost == RtspHostSource.Configured ? c.IpAddress : null;
        return new StreamUris(
            Compose(await client.GetStreamUriAsync(main, CancellationToken.None), host, c),
            Compose(await client.GetStreamUriAsync(sub, CancellationToken.None), host, c));
    }

    /// <summary>ホストを差し替え（host が null ならそのまま）、URI にユーザー部がなければ資格情報を入れる。</summary>
    private static string Compose(string uri, string? host, ChannelSettings c)
    {
        if (!Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var u))
            throw new UriFormatException($"ストリーム URI が不正です: {uri}");
        // Credentials already present in the URI win. Otherwise the configured user and password
        // are escaped and inserted, so a user a@b becomes a%40b, and the password is added even
        // when empty.
        var user = u.UserInfo.Length > 0 ? u.UserInfo + "@"
            : c.UserName.Length > 0 ? $"{Uri.EscapeDataString(c.UserName)}:{Uri.EscapeDataString(c.Password)}@"
            : "";
        // An explicit non-default port is kept; only PathAndQuery follows it, so any fragment is
        // dropped.
        var port = u.IsDefaultPort ? "" : ":" + u.Port;
        return $"{u.Scheme}://{user}{host ?? u.Host}{port}{u.PathAndQuery}";
    }
}
