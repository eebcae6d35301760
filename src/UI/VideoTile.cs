/*
 * Shows one channel as a caption strip with a recording marker above a black panel that libVLC
 * renders into. Start runs a loop that resolves a URL off the UI thread and plays it until it
 * ends, fails or is cancelled. The loop then shows the reason, calls reprobe and waits three
 * seconds before trying again. Each new loop first awaits the previous one, so only one playback
 * at a time uses the tile's reused MediaPlayer. Text on the panel is painted by hand from
 * _message.
 */
using LibVLCSharp.Shared;
using OnvifViewer.Services;

namespace OnvifViewer.UI;

/// <summary>
/// 1 チャンネル分の表示：上に見出し、下に黒い映像面。映像面には映像か、接続中・失敗理由・未設定の文字を出す。
/// 再生に失敗したり途切れたりしたら、理由を表示し reprobe を呼んで、少し待ってからやり直す。
/// </summary>
public sealed class VideoTile : UserControl
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// One LibVLC instance is shared by all tiles and created on the first playback.
    /// </summary>
    private static readonly Lazy<LibVLC> Vlc = new(() => new LibVLC("--no-video-title-show"));

    private readonly Label _caption;
    private readonly Label _rec;
    private readonly Panel _surface;
    /// <summary>
    /// Painted centered on the surface; it is cleared once video starts playing.
    /// </summary>
    internal string _message = "";
    private MediaPlayer? _player;
    private CancellationTokenSource? _cts;
    private Task _loop = Task.CompletedTask;

    public int Channel { get; }
    /// <summary>
    /// True from Start until StopAsync; cancelling alone, through a newer Start, keeps it true.
    /// </summary>
    public bool IsActive => _cts is not null;

    /// <summary>映像の上も含め、タイルのどこでマウスを離しても発生する（sender はタイル）。</summary>
    public event MouseEventHandler? TileMouseUp;

    public VideoTile(int channel, string label)
    {
        Channel = channel;
        BackColor = Color.Black;
        _caption = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Text = label };
        _rec = new Label { Dock = DockStyle.Right, Width = 120, Padding = new Padding(0, 0, 6, 0), TextAlign = ContentAlignment.MiddleRight };
        var strip = new Panel { Dock = DockStyle.Top, Height = 24, BackColor = Color.FromArgb(40, 40, 40) };
        strip.Controls.Add(_caption);
        strip.Controls.Add(_rec);
        _surface = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
        // 映像は libvlc がこのウィンドウに直接描くので、子コントロールは置かず文字は自前で描く
        _surface.Paint += (_, e) => TextRenderer.DrawText(e.Graphics, _message, Font, _surface.ClientRectangle, Color.Silver,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        // The surface is added before the strip, so the strip docks at the top first and the
        // surface fills the rest.
        Controls.Add(_surface);
        Controls.Add(strip);

        // MouseUp does not bubble in WinForms, so each part raises TileMouseUp itself, with the
        // tile as sender.
        foreach (var c in new Control[] { this, strip, _caption, _rec, _surface })
            c.MouseUp += (_, e) => TileMouseUp?.Invoke(this, e);
    }

    public void SetName(string label, string title, string suffix)
        => _caption.Text = (string.IsNullOrWhiteSpace(title) ? label : $"{label} {title.Trim()}") + suffix;

    /// <summary>
    /// None and any other state clear the marker text.
    /// </summary>
    public void SetRecordState(RecordState state)
    {
        (_rec.Text, _rec.ForeColor) = state switch
        {
            RecordState.Recording => ("● REC", Color.Red),
            RecordState.Starting => ("○ 録画準備中", Color.Gold),
            RecordState.Error => ("× 録画エラー", Color.Orange),
            _ => ("", Color.White),
        };
    }

    public void ShowIdle(string text)
    {
        _message = text;
        // Invalidate schedules a repaint and must be called on the UI thread; for that reason the
        // Playing handler in PlayAsync posts its ShowIdle call through BeginInvoke.
        _surface.Invalidate();
    }

    /// <summary>再生を始める。動作中なら止めてから始め直す。</summary>
    public void Start(Func<CancellationToken, Task<string>> resolve, bool audio, Action reprobe)
    {
        // The old loop is cancelled but not awaited here; the new loop awaits it instead, so Start
        // returns at once.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        _loop = RunAsync(_loop, resolve, audio, reprobe, cts.Token);
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        // Cleared before awaiting, so IsActive turns false immediately.
        _cts = null;
        await _loop;
    }

    private async Task RunAsync(Task previous, Func<CancellationToken, Task<string>> resolve, bool audio,
        Action reprobe, CancellationToken ct)
    {
        // The previous loop, including its player.Stop, has fully finished before this loop
        // touches the shared player.
        await previous;
        while (!ct.IsCancellationRequested)
        {
            ShowIdle("接続中…");
            string reason;
            try
            {
                // resolve runs on the thread pool; ct only prevents it from starting and is also
                // handed to resolve itself.
                var url = await Task.Run(() => resolve(ct), ct);
                reason = await PlayAsync(url, audio, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { reason = ex.Message; }
            // Catches a cancellation that arrived after playback returned normally, so a stop
            // never shows a reason or calls reprobe.
            if (ct.IsCancellationRequested) break;

            ShowIdle(reason);
            // reprobe runs after every failed attempt, before the delay, so the next resolve can
            // fetch fresh URIs.
            reprobe();
            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>再生が終わるか失敗するか止められるまで待ち、終わった理由を返す。プレーヤーは UI スレッドの外で止める。</summary>
    private async Task<string> PlayAsync(string url, bool audio, CancellationToken ct)
    {
        // Created once per tile and reused by every attempt; it is bound to the surface's window
        // handle.
        var player = _player ??= CreatePlayer();
        // Declared outside the try, so the media is disposed only after the finally block has
        // stopped the player.
        using var media = new Media(Vlc.Value, new Uri(url), audio ? Array.Empty<string>() : new[] { ":no-audio" });
        // Whichever of end, error or cancellation comes first decides the result; later signals
        // are ignored by TrySet.
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<EventArgs> onEnd = (_, _) => ended.TrySetResult("ストリームが終了しました");
        EventHandler<EventArgs> onError = (_, _) => ended.TrySetResult("再生できません");
        // libVLC raises Playing on its own thread, so clearing the message is posted to the UI
        // thread.
        EventHandler<EventArgs> onPlaying = (_, _) => BeginInvoke(new Action(() => ShowIdle("")));
        player.EndReached += onEnd;
        player.EncounteredError += onError;
        player.Playing += onPlaying;
        try
        {
            player.Play(media);
            // Cancellation makes the await throw OperationCanceledException, which RunAsync treats
            // as a stop.
            using (ct.Register(() => ended.TrySetCanceled()))
                return await ended.Task;
        }
        finally
        {
            // Handlers are removed before stopping, so the reused player carries only the current
            // attempt's handlers.
            player.EndReached -= onEnd;
            player.EncounteredError -= onError;
            player.Playing -= onPlaying;
            await Task.Run(player.Stop);
        }
    }

    private MediaPlayer CreatePlayer()
    {
        var player = new MediaPlayer(Vlc.Value) { EnableMouseInput = false, EnableKeyInput = false };
        // Windows はウィンドウハンドル、Linux（Mono）では X のウィンドウに描く
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) player.Hwnd = _surface.Handle;
        else player.XWindow = (uint)_surface.Handle;
        return player;
    }

    protected override void Dispose(bool disposing)
    {
        // Only the player is disposed; the shared LibVLC instance lives as long as the process.
        if (disposing) _player?.Dispose();
        base.Dispose(disposing);
    }
}
