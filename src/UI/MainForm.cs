/*
 * Hosts the viewer window: a fixed multi-view tab, closable main-stream tabs (one per channel), a
 * single closable settings tab, and a status strip. Settings are loaded in the constructor but
 * applied only once the form is shown. Each later apply comes from saving the settings tab and
 * compares connection keys to decide which channels the catalog, the multi-view and open main tabs
 * reconnect. Recorder and log events are marshalled to the UI thread through RunOnUi. The first
 * close request is cancelled while all tiles and the recorder stop, and then the form closes
 * itself again.
 */
using LibVLCSharp.Shared;
using OnvifViewer.Models;
using OnvifViewer.Services;

namespace OnvifViewer.UI;

public sealed class MainForm : Form
{
    /// <summary>
    /// Replaced on every apply; the previous value is kept just long enough to compare connection
    /// keys.
    /// </summary>
    private AppSettings _settings;
    private readonly StreamCatalog _catalog = new();
    private readonly RecordingManager _recorder;

    // ====== タブ ======
    //   - マルチビュー（0）
    //   - メインストリーム（チャンネル単位・追加可・×で閉じる）
    //   - 設定（追加可・×で閉じる）
    private readonly TabControl _tabs;
    private readonly TabPage _multiTab;
    private readonly MultiViewPanel _multiView;
    /// <summary>
    /// Keyed by 1-based channel number, so each channel has at most one main tab. The entry is
    /// removed by that tab's close callback.
    /// </summary>
    private readonly Dictionary<int, MainStreamTab> _mainTabs = new();
    /// <summary>
    /// Null while no settings tab is open; OpenSettings reuses it otherwise.
    /// </summary>
    private TabPage? _settingsTab;

    /// <summary>
    /// Stored in TabPage.Tag. Having one is what makes a tab closable: it gets the × and accepts
    /// close clicks. The multi-view tab has none, so it can never close.
    /// </summary>
    private sealed record ClosableTab(Func<Task> OnClose);
    private sealed record MainStreamTab(TabPage Page, VideoTile Tile);

    // ====== ステータスバー ======
    private readonly ToolStripStatusLabel _lblView = new();
    private readonly ToolStripStatusLabel _lblRec = new();
    private readonly ToolStripStatusLabel _lblLog = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Refreshes the status text every second, so recording counts update without any event.
    /// </summary>
    private readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = 1000 };

    /// <summary>
    /// Set once shutdown work has finished, so the FormClosing raised by the form's own Close call
    /// goes through.
    /// </summary>
    private bool _shutdownDone;
    /// <summary>
    /// False until the first apply. That apply resets the catalog and treats every channel as
    /// changed.
    /// </summary>
    private bool _applied;

    public MainForm()
    {
        Text = "ONVIF Viewer";
        Font = UiFonts.Normal;
        Size = new Size(1400, 900);
        StartPosition = FormStartPosition.CenterScreen;

        // Applied only from the Shown handler below, with save off because the values came from
        // the store.
        _settings = SettingsStore.Load();

        _recorder = new RecordingManager(_catalog);

        // ====== タブ ======
        _tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            // × を描くためにヘッダーを自前で描画する
            DrawMode = TabDrawMode.OwnerDrawFixed,
            Padding = new Point(22, 5),
        };
        // DrawTab and TabsMouseDown both use CloseRect, so the clickable area matches the drawn ×.
        _tabs.DrawItem += DrawTab;
        _tabs.MouseDown += TabsMouseDown;

        _multiView = new MultiViewPanel { Dock = DockStyle.Fill };
        _multiTab = new TabPage("マルチビュー") { BackColor = Color.Black };
        _multiTab.Controls.Add(_multiView);
        _tabs.TabPages.Add(_multiTab);

        var status = new StatusStrip();
        status.Items.AddRange(new ToolStripItem[]
        {
            _lblView, new ToolStripSeparator(), _lblRec, new ToolStripSeparator(), _lblLog,
        });

        Controls.Add(_tabs);
        Controls.Add(status);

        _multiView.ChannelClicked += OpenMainStream;
        _multiView.SettingsRequested += OpenSettings;
        _multiView.PageChanged += UpdateStatus;

        // Updates the multi-view tile and, if one is open, the channel's main tab, so both show
        // the same recording state.
        _recorder.StateChanged += (ch, st) => RunOnUi(() =>
        {
            _multiView.SetRecordState(ch, st);
            if (_mainTabs.TryGetValue(ch, out var t)) t.Tile.SetRecordState(st);
        });
        Logger.Logged += msg => RunOnUi(() => _lblLog.Text = msg);
        _statusTimer.Tick += (_, _) => UpdateStatus();
        _statusTimer.Start();

        Shown += async (_, _) => await ApplySettingsAsync(_settings, save: false);
        FormClosing += OnFormClosing;
    }

    // ==================== 設定の反映 ====================

    private async Task ApplySettingsAsync(AppSettings s, bool save)
    {
        // The old settings are captured before they are overwritten, because the channel
        // comparison below needs them.
        var old = _settings;
        bool first = !_applied;
        _applied = true;
        _settings = s;

        // A save failure only shows a message; the new settings are still applied to the running
        // view.
        if (save)
        {
            try { SettingsStore.Save(s); }
            catch (Exception ex) { MessageBox.Show(this, $"設定を保存できませんでした。\n{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // Channels are indexed by Number - 1 in both lists. Example: if only CH03's ConnectionKey
        // differs from before, changed is {3} and only CH03 reconnects. On the first apply every
        // channel is included.
        var changed = s.Channels
            .Where(c => first || old.Channels[c.Number - 1].ConnectionKey != c.ConnectionKey)
            .Select(c => c.Number).ToHashSet();
        if (!first)
            Logger.Info(changed.Count == 0 ? "設定を反映しました（接続設定の変更なし：再接続なし）"
                                           : "接続設定が変わったチャンネルを再接続します: " +
                                             string.Join(", ", changed.OrderBy(n => n).Select(n => $"CH{n:00}")));

        if (first) _catalog.Reset(s); else _catalog.Update(s, changed);

        // The recorder apply is started but not awaited yet, so it runs alongside the multi-view
        // rebuild; it is awaited before the status refresh.
        var recTask = _recorder.ApplyAsync(s);
        await _multiView.ApplyAsync(s, _catalog, changed);

        // メインストリームタブ側：名前を直し、未設定になっていたら閉じ、変わったら貼り直す。
        foreach (var (ch, tab) in _mainTabs.ToList())
        {
            var cfg = s.Channels[ch - 1];
            tab.Tile.SetName(cfg.Label, cfg.Title, "　メインストリーム");
            tab.Page.Text = MainTabText(cfg);
            if (changed.Contains(ch))
            {
                // A channel that is no longer configured loses its tab; otherwise its main stream
                // restarts on the new connection. Titles update for every open tab, changed or
                // not.
                if (!s.Channels[ch - 1].IsConfigured) await CloseTabAsync(tab.Page);
                else StartMain(tab.Tile, ch);
            }
        }

        await recTask;
        UpdateStatus();
    }

    // ==================== メインストリームタブ ====================

    private void OpenMainStream(int channel)
    {
        // A channel that already has a tab just brings it to the front.
        if (_mainTabs.TryGetValue(channel, out var existing)) { _tabs.SelectedTab = existing.Page; return; }

        var cfg = _settings.Channels[channel - 1];
        if (!cfg.IsConfigured) return;

        var tile = new VideoTile(channel, cfg.Label) { Dock = DockStyle.Fill };
        tile.SetName(cfg.Label, cfg.Title, "　メインストリーム");

        var page = new TabPage(MainTabText(cfg)) { BackColor = Color.Black };
        page.Controls.Add(tile);
        // The close callback stops the tile before forgetting the channel, so a later
        // OpenMainStream creates a fresh tab.
        page.Tag = new ClosableTab(async () => { await tile.StopAsync(); _mainTabs.Remove(channel); });

        _mainTabs[channel] = new MainStreamTab(page, tile);
        _tabs.TabPages.Add(page);
        _tabs.SelectedTab = page;
        // Sets the current recording state at creation; later changes arrive through the
        // recorder's StateChanged handler.
        tile.SetRecordState(_recorder.GetState(channel));

        StartMain(tile, channel);
    }

    /// <summary>タブの見出し「CH01（タイトル） メイン」。タイトルが長いときは 16 文字で切って「…」を付ける。</summary>
    private static string MainTabText(ChannelSettings ch)
    {
        var t = ch.Title.Trim();
        if (t.Length > 16) t = t[..16] + "…";
        // Example: Label "CH01" with Title "  Gate  " gives "CH01（Gate） メイン"; a blank title gives
        // "CH01 メイン".
        return (t.Length == 0 ? ch.Label : $"{ch.Label}（{t}）") + " メイン";
    }

    /// <summary>
    /// Plays the catalog's Main stream with audio, unlike the multi-view tiles; this is used both
    /// when a tab opens and when a changed channel restarts.
    /// </summary>
    private void StartMain(VideoTile tile, int channel)
    {
        // reprobe invalidates that channel's cached stream info so the next GetAsync fetches it
        // again.
        tile.Start(async ct => (await _catalog.GetAsync(channel, ct)).Main, audio: true,
                   reprobe: () => _catalog.Invalidate(channel));
    }

    // ==================== 設定タブ ====================

    private void OpenSettings()
    {
        if (_settingsTab is not null) { _tabs.SelectedTab = _settingsTab; return; }

        var page = new TabPage("設定");
        // The page edits a clone, so cancelling leaves the live settings untouched.
        var sp = new SettingsPage(_settings.Clone());
        page.Controls.Add(sp);
        page.Tag = new ClosableTab(() => { _settingsTab = null; return Task.CompletedTask; });

        // BeginInvoke defers the work until the event handler has returned, since closing disposes
        // the page that raised the event. The tab closes first, then the edited copy is saved and
        // applied.
        sp.SaveRequested += s => BeginInvoke(new Action(async () =>
        {
            await CloseTabAsync(page);
            await ApplySettingsAsync(s, save: true);
        }));
        sp.CancelRequested += () => BeginInvoke(new Action(async () => await CloseTabAsync(page)));

        _settingsTab = page;
        _tabs.TabPages.Add(page);
        _tabs.SelectedTab = page;
    }

    private async Task CloseTabAsync(TabPage page)
    {
        // Clearing Tag right after this check makes a second close request arriving during the
        // await return early.
        if (page.Tag is not ClosableTab closable || !_tabs.TabPages.Contains(page)) return;
        page.Tag = null;

        // Selection moves to the multi-view before removal, so the tab control is never left on
        // the closing page.
        if (_tabs.SelectedTab == page) _tabs.SelectedTab = _multiTab;
        // The close callback is awaited before the page is removed, so a main tile stops while it
        // is still hosted.
        await closable.OnClose();
        _tabs.TabPages.Remove(page);
        page.Dispose();
    }

    // ==================== タブヘッダーの × ====================

    private static Rectangle CloseRect(Rectangle tabRect)
        => new(tabRect.Right - 20, tabRect.Top + (tabRect.Height - 16) / 2, 16, 16);

    /// <summary>
    /// Fills the header (lighter when selected), draws the left-aligned title, and draws the × only
    /// on closable tabs.
    /// </summary>
    private void DrawTab(object? sender, DrawItemEventArgs e)
    {
        var page = _tabs.TabPages[e.Index];
        var rect = _tabs.GetTabRect(e.Index);

        using (var bg = new SolidBrush(e.Index == _tabs.SelectedIndex ? SystemColors.Window : SystemColors.Control))
            e.Graphics.FillRectangle(bg, rect);

        // テキストは左寄せ、× は右に置く
        var textRect = new Rectangle(rect.X + 6, rect.Y, rect.Width - 6, rect.Height);
        TextRenderer.DrawText(e.Graphics, page.Text, Font, textRect, SystemColors.ControlText,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.Left);
        if (page.Tag is ClosableTab)
            TextRenderer.DrawText(e.Graphics, "×", Font, CloseRect(rect), SystemColors.GrayText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    /// <summary>
    /// Hit-tests the tabs in order and handles only the first one under the cursor. A middle click
    /// anywhere on a closable tab closes it; a left click closes it only inside the × area.
    /// </summary>
    private async void TabsMouseDown(object? sender, MouseEventArgs e)
    {
        for (int i = 0; i < _tabs.TabPages.Count; i++)
        {
            var rect = _tabs.GetTabRect(i);
            if (!rect.Contains(e.Location)) continue;

            var page = _tabs.TabPages[i];
            if (page.Tag is not ClosableTab) return;

            if (e.Button == MouseButtons.Middle ||
                (e.Button == MouseButtons.Left && CloseRect(rect).Contains(e.Location)))
                await CloseTabAsync(page);
            return;
        }
    }

    /// <summary>
    /// PageUp/PageDown are taken only while the multi-view tab is selected. Returning true consumes
    /// the key. The page change runs without being awaited.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_tabs.SelectedTab == _multiTab)
        {
            if (keyData == Keys.PageDown) { _ = _multiView.ChangePageAsync(+1); return true; }
            if (keyData == Keys.PageUp) { _ = _multiView.ChangePageAsync(-1); return true; }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ==================== ステータスバー ====================

    private void UpdateStatus()
    {
        // Example with 16 channels: a 3×3 layout gives per = 9; on page 1, from = 10 and to =
        // min(16, 18) = 16, so the label reads CH10–CH16.
        int per = (int)_multiView.CurrentLayout * (int)_multiView.CurrentLayout;
        int from = _multiView.Page * per + 1, to = Math.Min(AppSettings.ChannelCount, from + per - 1);
        _lblView.Text = _multiView.PageCount > 1
            ? $"表示 {(int)_multiView.CurrentLayout}×{(int)_multiView.CurrentLayout}  CH{from:00}–CH{to:00}（PageUp/PageDown で切替）"
            : $"表示 {(int)_multiView.CurrentLayout}×{(int)_multiView.CurrentLayout}";
        // With no ffmpeg path, recording counts are replaced by a note that ffmpeg.exe is missing.
        _lblRec.Text = RecordingManager.FfmpegPath is null
            ? "録画: ffmpeg.exe なし"
            : $"録画中: {_recorder.RecordingCount} / {_recorder.ActiveCount} ch";
    }

    /// <summary>
    /// Does nothing before the handle exists or after disposal. Off-thread callers are queued with
    /// BeginInvoke and are not blocked. InvalidOperationException covers the handle going away
    /// between the check and the call.
    /// </summary>
    private void RunOnUi(Action a)
    {
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            if (InvokeRequired) BeginInvoke(a); else a();
        }
        catch (InvalidOperationException) { }
    }

    private async void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_shutdownDone) return;
        e.Cancel = true;
        // Disabling the form blocks input during the asynchronous stop.
        Enabled = false;
        Text = "ONVIF Viewer（終了処理中…）";
        try
        {
            _statusTimer.Stop();
            // Multi-view tiles, recordings and main tabs stop concurrently. Any failure is
            // swallowed, so closing always completes.
            var all = new List<Task> { _multiView.StopAllAsync(), _recorder.StopAllAsync() };
            all.AddRange(_mainTabs.Values.Select(t => t.Tile.StopAsync()));
            await Task.WhenAll(all);
        }
        catch { }
        _shutdownDone = true;
        Enabled = true;   // Mono は無効なフォームへの Close を無視する
        Close();
    }
}
