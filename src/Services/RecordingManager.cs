/*
 * Keeps one ffmpeg process per configured channel that copies its stream into time-split MKV
 * files, and deletes expired files. ApplyAsync builds a key for each wanted channel from its
 * connection, stream choice, folder and split length. It compares these keys with the running
 * recorders, stops the changed or removed ones, and starts loops for the rest. Each loop gets URIs
 * from StreamCatalog and runs ffmpeg until ffmpeg exits or the loop is cancelled. After a failure
 * it invalidates the catalog entry and retries after ten seconds. When no ffmpeg was found,
 * ApplyAsync starts nothing and stops every recorder.
 */
using System.Diagnostics;
using OnvifViewer.Models;

namespace OnvifViewer.Services;

/// <summary>
/// 設定済みの全チャンネルを ffmpeg で常時録画する（1 チャンネル 1 プロセス、ストリームコピー、
/// SplitHours ごとにファイルを分割）。古い録画は RetentionDays を過ぎたら削除する。
/// </summary>
public sealed class RecordingManager
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Key is the configuration fingerprint the recorder was started with; Loop is the RunAsync
    /// task that StopAsync awaits after cancelling Cts.
    /// </summary>
    private sealed record Recorder(string Key, CancellationTokenSource Cts, Task Loop);

    private readonly StreamCatalog _catalog;
    /// <summary>
    /// Both dictionaries are keyed by channel number; where both are locked, _recorders is taken
    /// first, as in RecordingCount.
    /// </summary>
    private readonly Dictionary<int, Recorder> _recorders = new();
    private readonly Dictionary<int, RecordState> _states = new();
    /// <summary>
    /// Hourly retention sweep on a pool thread, using the settings last passed to ApplyAsync; it
    /// does nothing before the first ApplyAsync.
    /// </summary>
    private readonly System.Threading.Timer _retentionTimer;
    private AppSettings? _settings;

    public event Action<int, RecordState>? StateChanged;

    /// <summary>プログラムの隣の ffmpeg.exe、なければ PATH 上の ffmpeg.exe / ffmpeg。見つからなければ null。</summary>
    public static string? FfmpegPath { get; } = FindFfmpeg();

    public RecordingManager(StreamCatalog catalog)
    {
        _catalog = catalog;
        _retentionTimer = new System.Threading.Timer(_ =>
        {
            if (_settings is { } s) DeleteOldFiles(s);
        }, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
    }

    public int ActiveCount { get { lock (_recorders) return _recorders.Count; } }

    /// <summary>
    /// Counts running recorders whose last state is Recording, meaning ffmpeg has reported output
    /// progress; states of channels without a recorder are ignored.
    /// </summary>
    public int RecordingCount
    {
        get
        {
            lock (_recorders) lock (_states)
                return _recorders.Keys.Count(ch => _states.TryGetValue(ch, out var st) && st == RecordState.Recording);
        }
    }

    public RecordState GetState(int channel)
    {
        lock (_states) return _states.TryGetValue(channel, out var st) ? st : RecordState.None;
    }

    public async Task ApplyAsync(AppSettings settings)
    {
        // Stored before the sweep so that the hourly timer also uses the newest folder and
        // retention limit.
        _settings = settings;
        DeleteOldFiles(settings);

        var wanted = FfmpegPath is null
            ? new Dictionary<int, (ChannelSettings Cfg, string Dir, string Key)>()
            : settings.Channels.Where(c => c.IsConfigured).ToDictionary(c => c.Number, c =>
            {
                var dir = Path.Combine(settings.RecordDirectory, c.Label);
                // For example, switching RecordMain on a channel changes its key, so that recorder
                // is stopped and started again with the other stream; changing SplitHours changes
                // every key and restarts all recorders.
                return (Cfg: c.Clone(), Dir: dir, Key: $"{c.ConnectionKey}|{c.RecordMain}|{dir}|{settings.SplitHours}");
            });

        // 設定から消えたものと、接続・ストリーム選択・フォルダ・分割が変わったものを止める
        List<int> stop;
        // The list is snapshotted under the lock, but the stops are awaited outside it, because
        // each stop waits for ffmpeg to exit, which can take seconds.
        lock (_recorders)
            stop = _recorders.Where(r => !wanted.TryGetValue(r.Key, out var w) || w.Key != r.Value.Key)
                .Select(r => r.Key).ToList();
        // New recorders start only after every stop has finished, so a restarted channel never has
        // two ffmpeg processes writing at once.
        await Task.WhenAll(stop.Select(StopAsync));

        lock (_recorders)
        {
            foreach (var (ch, w) in wanted)
            {
                // Channels whose key is unchanged keep their running recorder. ToDictionary above
                // throws if two configured channels share a number.
                if (_recorders.ContainsKey(ch)) continue;
                var cts = new CancellationTokenSource();
                // Captured as a value so that later changes to settings.SplitHours don't reach the
                // running loop.
                var split = settings.SplitHours;
                _recorders[ch] = new Recorder(w.Key, cts, Task.Run(() => RunAsync(w.Cfg, w.Dir, split, cts.Token)));
            }
        }
    }

    public async Task StopAllAsync()
    {
        // Once disposed, the retention sweep never runs again, even if ApplyAsync is called
        // afterwards.
        _retentionTimer.Dispose();
        List<int> all;
        lock (_recorders) all = _recorders.Keys.ToList();
        await Task.WhenAll(all.Select(StopAsync));
    }

    private async Task StopAsync(int channel)
    {
        Recorder? r;
        // Removing the entry under the lock means only the caller that removed it cancels and
        // awaits the loop; a second stop of the same channel returns at once.
        lock (_recorders)
            if (_recorders.TryGetValue(channel, out r)) _recorders.Remove(channel);
        if (r is null) return;
        r.Cts.Cancel();
        await r.Loop;
        // Set only after the loop has ended, so no later state from that loop can overwrite None.
        SetState(channel, RecordState.None);
    }

    /// <summary>止められるまで録画し、失敗したら少し待って URI を調べ直してやり直す。</summary>
    private async Task RunAsync(ChannelSettings c, string dir, int splitHours, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SetState(c.Number, RecordState.Starting);
            try
            {
                var uris = await _catalog.GetAsync(c.Number, ct);
                Directory.CreateDirectory(dir);
                var error = await RunFfmpegAsync(c, c.RecordMain ? uris.Main : uris.Sub, dir, splitHours, ct);
                // A cancelled run returns normally once ffmpeg has quit; this check keeps a
                // deliberate stop from being logged as a failure.
                if (ct.IsCancellationRequested) break;
                Logger.Info($"{c.Label}: 録画が止まりました: {error}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                Logger.Info($"{c.Label}: 録画を開始できません: {ex.Message}");
            }
            SetState(c.Number, RecordState.Error);
            // Forgets the cached URIs so the next attempt asks the camera again.
            _catalog.Invalidate(c.Number);
            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>ffmpeg が終わるまで待ち、最後のエラー出力を返す。止めるときは 'q' で終わらせ、応じなければ強制終了する。</summary>
    private async Task<string> RunFfmpegAsync(ChannelSettings c, string url, string dir, int splitHours, CancellationToken ct)
    {
        // ffmpeg expands the strftime fields for each segment, so a segment opened at 14:30:05 is
        // named Label_<date>_143005.mkv.
        var pattern = Path.Combine(dir, c.Label + "_%Y%m%d_%H%M%S.mkv");
        // TCP transport is forced only for URLs starting with rtsp, compared case-insensitively;
        // other schemes get no transport option.
        var input = url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) ? "-rtsp_transport tcp " : "";
        // segment_time is in seconds, so a SplitHours of 3 gives 10800. -c copy records without
        // re-encoding, and -progress pipe:1 writes key=value progress lines to stdout.
        var psi = new ProcessStartInfo(FfmpegPath!,
            $"-hide_banner -loglevel error -nostats -progress pipe:1 {input}-i \"{url}\" -map 0 -c copy " +
            $"-f segment -segment_time {splitHours * 3600} -reset_timestamps 1 -strftime 1 \"{pattern}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        // Reported when ffmpeg exits without writing to stderr; otherwise it is replaced by
        // ffmpeg's last non-blank error line.
        var lastError = "ffmpeg が終了しました";
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // 出力の読み取りは専用スレッドで（Mono ではスレッドプールで読むとプールが詰まる）
        var errors = new Thread(() =>
        {
            // Stderr is read to the end so the pipe never fills and blocks ffmpeg; only the last
            // non-blank line is kept.
            for (string? line; (line = p.StandardError.ReadLine()) is not null;)
                if (line.Trim().Length > 0) lastError = line;
        }) { IsBackground = true };
        errors.Start();
        new Thread(() =>
        {
            // -progress の out_time_us が進めば書き込んでいる
            for (string? line; (line = p.StandardOutput.ReadLine()) is not null;)
                if (line.StartsWith("out_time_us=") && long.TryParse(line[12..], out var us) && us > 0)
                    SetState(c.Number, RecordState.Recording);
            // exited completes only after both pipes are drained and the process has ended, so
            // lastError is final when this method returns.
            errors.Join();
            p.WaitForExit();
            exited.TrySetResult(true);
        }) { IsBackground = true }.Start();

        // The infinite delay tied to ct completes only on cancellation, so WhenAny waits for
        // either the process to exit or a stop.
        if (await Task.WhenAny(exited.Task, Task.Delay(Timeout.Infinite, ct)) != exited.Task)
        {
            // Writing q to stdin asks ffmpeg to quit and close the current segment; a write error
            // means the process has already gone.
            try { p.StandardInput.Write('q'); p.StandardInput.Flush(); } catch (IOException) { }
            // ffmpeg is killed if it has not exited within five seconds. exited is still awaited
            // afterwards, so the reader threads have finished before lastError is returned.
            if (await Task.WhenAny(exited.Task, Task.Delay(TimeSpan.FromSeconds(5))) != exited.Task)
                try { p.Kill(); } catch (InvalidOperationException) { }
            await exited.Task;
        }
        return lastError;
    }

    private void SetState(int channel, RecordState state)
    {
        lock (_states)
        {
            // GetState takes the same lock again, which is allowed for the owning thread. An
            // unchanged state is dropped, so StateChanged fires only on real transitions.
            if (GetState(channel) == state) return;
            _states[channel] = state;
        }
        // Raised outside the lock on whichever thread changed the state, which may be an ffmpeg
        // reader thread.
        StateChanged?.Invoke(channel, state);
    }

    /// <summary>各チャンネルのフォルダから、保存日数より古いファイルを消す。</summary>
    private static void DeleteOldFiles(AppSettings s)
    {
        // Compared with each file's last write time; for example, a RetentionDays of 7 deletes
        // every file in a channel folder that has not been written in the past seven days, whoever
        // created it.
        var limit = DateTime.Now.AddDays(-s.RetentionDays);
        foreach (var c in s.Channels)
        {
            var dir = Path.Combine(s.RecordDirectory, c.Label);
            try
            {
                // Every channel is checked, configured or not. A failure in one folder is logged
                // and does not stop the cleanup of the others.
                if (!Directory.Exists(dir)) continue;
                foreach (var f in Directory.GetFiles(dir).Where(f => File.GetLastWriteTime(f) < limit))
                    File.Delete(f);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Logger.Info($"{c.Label}: 古い録画を削除できません: {ex.Message}");
            }
        }
    }

    private static string? FindFfmpeg()
    {
        var local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(local)) return local;
        // Empty PATH entries and entries with invalid characters are skipped. In each directory
        // ffmpeg.exe is tried before a bare ffmpeg, and the first existing file in PATH order
        // wins.
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Where(d => d.Length > 0 && d.IndexOfAny(Path.GetInvalidPathChars()) < 0)
            .SelectMany(d => new[] { Path.Combine(d, "ffmpeg.exe"), Path.Combine(d, "ffmpeg") })
            .FirstOrDefault(File.Exists);
    }
}
