/*
 * Runs WinForms tests for video tiles, multi-view paging and the settings page on one background
 * thread that owns a WindowsFormsSynchronizationContext. Ui.Run queues a test onto that thread,
 * which pumps messages until the test's task completes or 30 seconds pass, then hands the task
 * back to the xUnit thread. That thread checks for completion and rethrows any failure. Tests also
 * call Ui.Pump themselves so timers and continuations can run while they wait on a condition.
 */
using System.Collections.Concurrent;
using System.IO;
using OnvifViewer.Models;
using OnvifViewer.Onvif;
using OnvifViewer.Services;
using OnvifViewer.UI;

namespace OnvifViewer.Tests;

/// <summary>
/// UI のテストはプログラムと同じく UI スレッドの同期コンテキストで回し、メッセージを処理しながら待つ。
/// Mono の WindowsFormsSynchronizationContext は最初に使ったスレッドへ送り続けるので、そのスレッドは 1 本に決めておく。
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Queue drained by the single thread; every Run adds here, so all UI tests share that thread
    /// in order.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    /// <summary>
    /// IsBackground lets the test process exit while this thread is still blocked on the empty
    /// queue.
    /// </summary>
    static Ui() => new Thread(() => { foreach (var work in Work.GetConsumingEnumerable()) work(); }) { IsBackground = true }.Start();

    /// <summary>
    /// Wraps the action in a completed task so both overloads share the same pumping and failure
    /// path.
    /// </summary>
    public static void Run(Action test) => Run(() => { test(); return Task.CompletedTask; });

    public static void Run(Func<Task> test)
    {
        // Carries the test's task rather than its outcome, so the caller can tell a timeout (task
        // still running) from a failure.
        var result = new TaskCompletionSource<Task>();
        Work.Add(() =>
        {
            // Installed before test() runs so awaits inside the test resume on this thread through
            // the message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Task task;
            try { task = test(); }
            catch (Exception ex) { task = Task.FromException(ex); }   // 同期のテストの失敗もここで返す
            // Awaited continuations posted to the context only run because Pump calls DoEvents.
            Pump(() => task.IsCompleted, 30000);
            result.SetResult(task);
        });
        // Result blocks until the work item finishes; a task still running after the pump means
        // the time ran out.
        Assert.True(result.Task.Result.IsCompleted, "テストが時間内に終わりませんでした");
        // GetResult rethrows the test's own exception instead of an AggregateException.
        result.Task.Result.GetAwaiter().GetResult();
    }

    public static void Pump(Func<bool> until, int milliseconds)
    {
        // The condition is checked before each pass, so one that is already true returns at once
        // without pumping.
        for (var end = DateTime.Now.AddMilliseconds(milliseconds); !until() && DateTime.Now < end;)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}

public class VideoTileTests
{
    [Fact]
    public void FailedResolveIsShownReprobedAndRetriedUntilStopped() => Ui.Run(() =>
    {
        using var tile = new VideoTile(1, "CH01");
        var reprobes = 0;
        tile.Start(_ => Task.FromException<string>(new IOException("カメラに接続できません")), audio: false,
                   reprobe: () => reprobes++);

        // The resolver always fails; two reprobe calls show the tile keeps retrying after a
        // failure.
        Ui.Pump(() => reprobes >= 2, 10000);
        Assert.Equal(2, reprobes);
        Assert.Equal("カメラに接続できません", tile._message);

        var stop = tile.StopAsync();
        Ui.Pump(() => stop.IsCompleted, 5000);
        Assert.True(stop.IsCompleted);
        Assert.False(tile.IsActive);
        // The condition is never true, so this waits the full 3.5 s, giving any retry left running
        // after stop time to bump the count.
        Ui.Pump(() => false, 3500);
        Assert.Equal(2, reprobes);
    });

    [Fact]
    public void MultiViewPagesWrapAndLayoutChangeKeepsTopLeftChannel() => Ui.Run(async () =>
    {
        var s = new AppSettings { Layout = ViewLayout.Three };
        s.Normalize();
        using var view = new MultiViewPanel();
        await view.ApplyAsync(s, new StreamCatalog(), new HashSet<int>());
        // Nine tiles per page over 16 channels gives ceil(16/9) = 2 pages.
        Assert.Equal((2, 0), (view.PageCount, view.Page));

        // Going back from page 0 wraps to the last page, 1.
        await view.ChangePageAsync(-1);
        Assert.Equal(1, view.Page);

        // 3×3 の 2 ページ目の左上は CH10。1×1 ではその 10 ページ目になる
        var one = s.Clone();
        one.Layout = ViewLayout.One;
        await view.ApplyAsync(one, new StreamCatalog(), new HashSet<int>());
        // Page 1 of the 3×3 view starts at index 9; in 1×1 that index becomes page 9 of 16.
        Assert.Equal((16, 9), (view.PageCount, view.Page));
    });

    [Fact]
    public void QuickPageChangesLeaveOnlyThePageShownRunning() => Ui.Run(async () =>
    {
        var s = new AppSettings { Layout = ViewLayout.Three };
        s.Normalize();
        foreach (var c in s.Channels) { c.IpAddress = "127.0.0.1"; c.Port = 1; }
        var catalog = new StreamCatalog();
        catalog.Reset(s);
        using var view = new MultiViewPanel();
        await view.ApplyAsync(s, catalog, new HashSet<int>());

        // PageDown を素早く 2 回：1 回目の組み直しが 2 回目より後に終わっても、表示中のページだけが動く
        await Task.WhenAll(view.ChangePageAsync(+1), view.ChangePageAsync(+1));

        // Two +1 moves from page 0 of 2 wrap back to page 0.
        Assert.Equal(0, view.Page);
        // Only tiles 0–8, the ones on page 0, may be active; a page-1 tile still running would
        // fail here.
        Assert.Equal(Enumerable.Range(0, 9), Enumerable.Range(0, 16).Where(i => view._tiles[i].IsActive));
        await view.StopAllAsync();
    });
}

public class SettingsPageTests
{
    /// <summary>
    /// The page gets a clone, and the form is shown so controls have handles and their events fire;
    /// the caller disposes the form.
    /// </summary>
    private static (Form Form, SettingsPage Page) Show()
    {
        var s = new AppSettings();
        s.Normalize();
        var page = new SettingsPage(s.Clone());
        var form = new Form();
        form.Controls.Add(page);
        form.Show();
        return (form, page);
    }

    [Fact]
    public void SaveCarriesEditedChannelsAndGeneralFields() => Ui.Run(() =>
    {
        var (form, page) = Show();
        using var _ = form;
        AppSettings? saved = null;
        page.SaveRequested += s => saved = s;

        // Channel 2 is edited first, then channel 0 is selected, so its edits must survive the
        // switch.
        page._channels.SelectedIndex = 2;
        page._title.Text = "玄関";
        page._mode.SelectedIndex = 1;
        page._rtspUrl.Text = "rtsp://cam.example/live";
        page._user.Text = "admin";
        page._password.Text = "pw1";
        page._recordMain.Checked = true;
        page._channels.SelectedIndex = 0;
        page._ip.Text = "127.0.0.1";
        page._port.Value = 8081;
        page._subProfile.Text = "Profile_2";
        page._rtspHost.SelectedIndex = 1;
        page._recordDir.Text = "/tmp/rec";
        // Index 3 must be saved as 6 split hours, per the assertion below.
        page._split.SelectedIndex = 3;
        page._retention.Value = 7;
        page._layout.SelectedIndex = 1;
        page._save.PerformClick();

        Assert.NotNull(saved);
        var third = saved!.Channels[2];
        Assert.Equal(("玄関", ReceiveMode.Rtsp, "rtsp://cam.example/live", "admin", "pw1", true),
            (third.Title, third.Mode, third.RtspUrl, third.UserName, third.Password, third.RecordMain));
        var first = saved.Channels[0];
        // Channel 0 keeps Onvif mode because only channel 2's mode was changed.
        Assert.Equal(("127.0.0.1", 8081, "Profile_2", RtspHostSource.Reported, ReceiveMode.Onvif),
            (first.IpAddress, first.Port, first.SubProfile, first.RtspHost, first.Mode));
        Assert.Equal(("/tmp/rec", 6, 7, ViewLayout.Three),
            (saved.RecordDirectory, saved.SplitHours, saved.RetentionDays, saved.Layout));
    });

    [Fact]
    public void CancelRaisesCancelRequested() => Ui.Run(() =>
    {
        var (form, page) = Show();
        using var _ = form;
        var cancelled = false;
        // Throwing here fails the test if cancelling ever saves.
        page.SaveRequested += _ => throw new InvalidOperationException("保存されてはいけない");
        page.CancelRequested += () => cancelled = true;

        page._cancel.PerformClick();

        Assert.True(cancelled);
    });

    [Fact]
    public async Task DiscoveryFindsStandInCamerasWithNames()
    {
        // Read only for its effect on Cameras before the probe; the value is discarded.
        _ = Cameras.Server;

        var found = await OnvifDiscovery.ProbeAsync(TimeSpan.FromSeconds(2));

        // Every responding device is returned, so only those on Cameras.Port and the next port are
        // kept.
        var ours = found.Where(d => d.Port is >= Cameras.Port and < Cameras.Port + 2).ToList();
        Assert.Equal(new[] { "カメラ 1", "カメラ 2" }, ours.Select(d => d.Name));
        Assert.All(ours, d => Assert.Equal("127.0.0.1", d.Address));
        Assert.Equal("StandIn Cam 2", ours[1].Hardware);
    }
}
