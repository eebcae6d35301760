using System.Diagnostics;
using System.IO;
using OnvifViewer.Models;
using OnvifViewer.Services;

namespace OnvifViewer.Tests;

public class RecordingTests
{
    private static AppSettings Settings(string dir)
    {
        var s = new AppSettings { RecordDirectory = dir };
        s.Normalize();
        return s;
    }

    private static async Task Until(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end;)
            await Task.Delay(200);
    }

    [Fact]
    public async Task RecordsLiveSourceIntoChannelFolderAndStopsCleanly()
    {
        Assert.NotNull(RecordingManager.FfmpegPath);
        var dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));
        // ffmpeg 自身の 1 クライアント用 HTTP サーバーを生の映像源にする
        using var source = Process.Start(new ProcessStartInfo("ffmpeg",
            "-loglevel error -re -f lavfi -i testsrc=size=320x240:rate=15 -c:v libx264 -preset veryfast -g 15 " +
            "-f mpegts -listen 1 http://127.0.0.1:18554/live.ts") { UseShellExecute = false })!;
        try
        {
            await Task.Delay(1000);
            var s = Settings(dir);
            s.Channels[0].Mode = ReceiveMode.Rtsp;
            s.Channels[0].RtspUrl = "http://127.0.0.1:18554/live.ts";
            var catalog = new StreamCatalog();
            catalog.Reset(s);
            var recorder = new RecordingManager(catalog);
            var states = new List<RecordState>();
            recorder.StateChanged += (ch, st) => { lock (states) states.Add(st); };

            await recorder.ApplyAsync(s);
            await Until(() => recorder.GetState(1) == RecordState.Recording, 30);
            Assert.Equal((1, 1), (recorder.ActiveCount, recorder.RecordingCount));
            await Task.Delay(2000);
            await recorder.StopAllAsync();

            // 映像源の起動が遅れたときは Error を経てやり直してよい
            Assert.Equal(RecordState.Starting, states[0]);
            Assert.EndsWith("Starting,Recording,None", string.Join(",", states));
            var file = Assert.Single(Directory.GetFiles(Path.Combine(dir, "CH01")));
            Assert.Matches(@"CH01_\d{8}_\d{6}\.mkv$", file);
            using var probe = Process.Start(new ProcessStartInfo("ffprobe",
                $"-v error -show_entries format=duration -of csv=p=0 \"{file}\"")
                { UseShellExecute = false, RedirectStandardOutput = true })!;
            var duration = double.Parse(probe.StandardOutput.ReadToEnd().Trim(), System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(duration > 1, $"duration {duration}");
        }
        finally
        {
            if (!source.HasExited) source.Kill();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task RetentionDeletesOldFilesAndKeepsNewOnes()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N"));
        var folder = Directory.CreateDirectory(Path.Combine(dir, "CH05")).FullName;
        var old = Path.Combine(folder, "old.mkv");
        var recent = Path.Combine(folder, "recent.mkv");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-1));
        var s = Settings(dir);
        s.RetentionDays = 2;

        var recorder = new RecordingManager(new StreamCatalog());
        await recorder.ApplyAsync(s);
        await recorder.StopAllAsync();

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Directory.Delete(dir, true);
    }
}
