/*
 * Shows the channels' sub streams in an N×N grid, one page at a time. One tile per channel is
 * created up front, and tiles are moved into the grid cells of the current page. ApplyAsync and
 * ChangePageAsync update the layout or page state and then call RebuildAsync. RebuildAsync stops
 * tiles that left the page or must reconnect, refills the grid when asked, and starts the visible
 * tiles that are not running. Tile clicks become ChannelClicked and SettingsRequested events, and
 * PageChanged fires after each rebuild that is still the latest.
 */
using OnvifViewer.Models;
using OnvifViewer.Services;

namespace OnvifViewer.UI;

/// <summary>
/// マルチビュー：16 チャンネルを N×N 分割でページごとに表示する。
/// タイルの左クリックでメインストリーム、右クリックで設定を開く。
/// </summary>
public sealed class MultiViewPanel : UserControl
{
    /// <summary>
    /// Index is channel number - 1. Tiles live as long as the panel and are only moved between grid
    /// cells.
    /// </summary>
    internal readonly VideoTile[] _tiles = new VideoTile[AppSettings.ChannelCount];
    private readonly TableLayoutPanel _grid;
    /// <summary>
    /// These are disposed and recreated on every LayoutGrid call.
    /// </summary>
    private readonly List<Control> _placeholders = new(); // 最終ページの未配置スロット
    private AppSettings? _settings;
    private StreamCatalog? _catalog;

    private ViewLayout _layout = ViewLayout.Four;
    private int _page;
    private int _rebuildCount;   // 待ちの間に次の再構築が始まったかを見分ける

    public event Action<int>? ChannelClicked;
    public event Action? SettingsRequested;
    public event Action? PageChanged;

    public ViewLayout CurrentLayout => _layout;
    public int Page => _page;
    /// <summary>
    /// Example with 16 channels: a 3×3 layout fits 9 per page, giving ceil(16/9) = 2 pages; a 4×4
    /// layout gives 1 page.
    /// </summary>
    public int PageCount => (int)Math.Ceiling((double)AppSettings.ChannelCount / PerPage);
    private int PerPage => (int)_layout * (int)_layout;

    public MultiViewPanel()
    {
        BackColor = Color.Black;
        _grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            Margin = Padding.Empty,
        };
        _grid.MouseUp += OnBackgroundMouseUp;
        MouseUp += OnBackgroundMouseUp;   // 左クリック：無操作 ／ 右クリック：設定
        Controls.Add(_grid);

        for (int n = 0; n < _tiles.Length; n++)
        {
            var tile = new VideoTile(n + 1, $"CH{n + 1:00}") { Dock = DockStyle.Fill, Margin = new Padding(1) };
            tile.TileMouseUp += (s, e) =>
            {
                var t = (VideoTile)s!;
                if (e.Button == MouseButtons.Left)
                    ChannelClicked?.Invoke(t.Channel);
                else if (e.Button == MouseButtons.Right)
                    SettingsRequested?.Invoke();
            };
            _tiles[n] = tile;
        }
    }

    private void OnBackgroundMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
            SettingsRequested?.Invoke();
    }

    // ==================== 外から ====================

    /// <summary>
    /// 設定を反映する。接続設定が変わったチャンネルだけを再起動し、分割数が変わったときはグリッドを組み直す。
    /// </summary>
    public async Task ApplyAsync(AppSettings settings, StreamCatalog catalog, ISet<int> changedChannels)
    {
        // The first call always lays out the grid, because no settings existed before.
        bool layoutChanged = _settings is null || _layout != settings.Layout;
        // Computed with the old per-page count, so the first channel on the current page stays
        // visible. Example: 2×2 on page 3 starts at index 12; after switching to 3×3, 12 / 9 = 1,
        // and page 1 (CH10–CH16) still holds CH13.
        int oldTopIndex = _page * PerPage;

        _settings = settings;
        _catalog = catalog;
        _layout = settings.Layout;
        _page = Math.Clamp(oldTopIndex / PerPage, 0, PageCount - 1);

        foreach (var ch in settings.Channels)
            _tiles[ch.Number - 1].SetName(ch.Label, ch.Title, "");
        // Converts 1-based channel numbers into tile indices.
        var restart = changedChannels.Select(n => n - 1).ToHashSet();

        await RebuildAsync(restart, layoutChanged);
    }

    /// <summary>PageUp/PageDown：前後のページへ切り替える（端では反対側へ回る）。</summary>
    public async Task ChangePageAsync(int delta)
    {
        if (_settings is null || PageCount <= 1) return;
        // Wraps around at both ends: with 2 pages, page 0 and delta -1 give (0 - 1 + 2) % 2 = 1.
        _page = (_page + delta + PageCount) % PageCount;
        // Passing layoutChanged refills the grid with the new page's tiles; no channel is forced
        // to restart.
        await RebuildAsync(new HashSet<int>(), layoutChanged: true);
    }

    public void SetRecordState(int channel, RecordState state)
        => _tiles[channel - 1].SetRecordState(state);

    public Task StopAllAsync() => Task.WhenAll(_tiles.Select(t => t.StopAsync()));

    // ==================== 再構築 ====================

    private async Task RebuildAsync(HashSet<int> restart, bool layoutChanged)
    {
        // On a last page that is not full, indices past the final tile are dropped.
        var visible = Enumerable.Range(_page * PerPage, PerPage).Where(i => i < _tiles.Length).ToHashSet();
        int rebuild = ++_rebuildCount;

        // All stops finish before the grid is refilled or any tile starts. Running tiles that left
        // the page stop, as do tiles marked for restart.
        await Task.WhenAll(_tiles
            .Where((t, i) => (t.IsActive && !visible.Contains(i)) || restart.Contains(i))
            .Select(t => t.StopAsync()));

        if (layoutChanged) LayoutGrid();

        // A newer rebuild started while this one awaited the stops (PageDown pressed twice quickly);
        // it starts the tiles of the page now shown, so this one starts none of its stale page.
        if (rebuild != _rebuildCount) return;

        // Starts visible tiles in index order: those marked for restart, plus any that are not
        // already running.
        foreach (var i in visible.OrderBy(i => i))
        {
            if (restart.Contains(i) || !_tiles[i].IsActive)
                StartTile(i);
        }
        PageChanged?.Invoke();
    }

    private void LayoutGrid()
    {
        int n = (int)_layout;
        _grid.SuspendLayout();
        // Clearing only detaches the tiles for reuse; the placeholders are disposed explicitly on
        // the next line.
        _grid.Controls.Clear();
        foreach (var p in _placeholders) p.Dispose();
        _placeholders.Clear();
        _grid.ColumnStyles.Clear();
        _grid.RowStyles.Clear();
        _grid.ColumnCount = n;
        _grid.RowCount = n;

        for (int i = 0; i < n; i++)
        {
            _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / n));
            _grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / n));
        }

        for (int cell = 0; cell < PerPage; cell++)
        {
            int idx = _page * PerPage + cell;
            Control ctrl;
            if (idx < _tiles.Length)
            {
                ctrl = _tiles[idx];
            }
            else // 16 の約数でない分割では最終ページに未配置スロットが出る
            {
                var blank = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 16, 16), Margin = new Padding(1) };
                blank.MouseUp += OnBackgroundMouseUp;
                _placeholders.Add(blank);
                ctrl = blank;
            }
            // Cells fill row by row: with n = 3, cell 5 goes to column 2, row 1.
            _grid.Controls.Add(ctrl, cell % n, cell / n);
        }
        _grid.ResumeLayout();
    }

    private void StartTile(int index)
    {
        // Does nothing before the first ApplyAsync has supplied settings and a catalog.
        if (_settings is null || _catalog is null) return;
        var cfg = _settings.Channels[index];
        var tile = _tiles[index];
        if (!cfg.IsConfigured)
        {
            tile.ShowIdle("未設定");
            return;
        }
        // The local copy keeps the stream callback tied to this catalog even if a later ApplyAsync
        // replaces the field. Multi-view tiles play the Sub stream without audio.
        var cat = _catalog;
        int ch = cfg.Number;
        tile.Start(async ct => (await cat.GetAsync(ch, ct)).Sub, audio: false,
                   reprobe: () => cat.Invalidate(ch));
    }
}
