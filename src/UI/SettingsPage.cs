/*
 * Edits the given settings object in place through one form shared by all channels. Choosing a
 * channel writes the form back to the previously shown channel, then loads the new one. Save
 * writes back the current channel and the shared fields, calls Normalize, and passes the same
 * object to SaveRequested. Fetching profiles and searching for cameras only fill suggestion lists.
 * Picking a found camera fills form fields, which reach the channel on the next write-back. The
 * constructor selects the first channel, so at least one channel must exist.
 */
using OnvifViewer.Models;
using OnvifViewer.Onvif;

namespace OnvifViewer.UI;

/// <summary>
/// 設定タブの中身。受け取った設定の複製を編集し、保存で SaveRequested、キャンセルで CancelRequested を出す。
/// 左にチャンネル一覧、右に選択中チャンネルの項目と全チャンネル共通の項目。
/// </summary>
public sealed class SettingsPage : UserControl
{
    /// <summary>
    /// The order must match ReceiveMode, because SelectedIndex is cast to and from that enum.
    /// </summary>
    private static readonly string[] ModeNames = { "ONVIF", "RTSP" };
    /// <summary>
    /// The order must match RtspHostSource, because SelectedIndex is cast to and from that enum.
    /// </summary>
    private static readonly string[] HostNames = { "設定した IP アドレス", "カメラの報告どおり" };
    /// <summary>
    /// Indexes of the _layout items map back into this array in Save.
    /// </summary>
    private static readonly ViewLayout[] Layouts = { ViewLayout.One, ViewLayout.Three, ViewLayout.Four };

    private readonly AppSettings _settings;
    private readonly List<DiscoveredDevice> _devices = new();
    /// <summary>
    /// The channel currently shown in the form. It stays null until the first selection, so the
    /// first SelectChannel writes nothing back.
    /// </summary>
    private ChannelSettings? _current;

    internal readonly ListBox _channels = new() { Dock = DockStyle.Left, Width = 240, IntegralHeight = false };
    internal readonly TextBox _title = new() { Width = 320 };
    internal readonly ComboBox _mode = List(ModeNames);
    internal readonly TextBox _ip = new() { Width = 200 };
    /// <summary>
    /// A stored port outside 1 to 65535 makes the Value assignment in SelectChannel throw.
    /// </summary>
    internal readonly NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 100 };
    internal readonly TextBox _rtspUrl = new() { Width = 480 };
    internal readonly TextBox _user = new() { Width = 200 };
    internal readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true };
    internal readonly ComboBox _mainProfile = new() { Width = 320 };
    internal readonly ComboBox _subProfile = new() { Width = 320 };
    internal readonly CheckBox _recordMain = new() { Text = "録画にメインストリームを使う", AutoSize = true };
    internal readonly ComboBox _rtspHost = List(HostNames);
    internal readonly ListBox _found = new() { Width = 480, Height = 90, IntegralHeight = false };
    internal readonly TextBox _recordDir = new() { Width = 400 };
    /// <summary>
    /// Items follow the order of SplitHourChoices, so Save can map the selected index back to
    /// hours.
    /// </summary>
    internal readonly ComboBox _split = List(AppSettings.SplitHourChoices.Select(h => $"{h} 時間"));
    /// <summary>
    /// The constructor clamps larger stored values to 3650, but a stored value below 1 makes the
    /// assignment throw.
    /// </summary>
    internal readonly NumericUpDown _retention = new() { Minimum = 1, Maximum = 3650, Width = 100 };
    internal readonly ComboBox _layout = List(Layouts.Select(l => $"{(int)l}×{(int)l}"));
    internal readonly Button _save = new() { Text = "保存", AutoSize = true };
    internal readonly Button _cancel = new() { Text = "キャンセル", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, ForeColor = Color.DimGray };

    public event Action<AppSettings>? SaveRequested;
    public event Action? CancelRequested;

    public SettingsPage(AppSettings settings)
    {
        _settings = settings;
        Dock = DockStyle.Fill;
        Font = UiFonts.Normal;

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2, Padding = new Padding(12) };
        var fetch = new Button { Text = "カメラからプロファイルを取得", AutoSize = true };
        var search = new Button { Text = "カメラ検索", AutoSize = true };
        var browse = new Button { Text = "参照…", AutoSize = true };
        fetch.Click += async (_, _) => await FetchProfilesAsync();
        search.Click += async (_, _) => await SearchAsync();
        browse.Click += (_, _) => BrowseFolder();

        Row(table, "タイトル", _title);
        Row(table, "受信方式", _mode);
        Row(table, "IP アドレス", _ip);
        Row(table, "ポート", _port);
        Row(table, "RTSP URL", _rtspUrl);
        Row(table, "ユーザー名", _user);
        Row(table, "パスワード", _password);
        Row(table, "メインプロファイル", _mainProfile);
        Row(table, "サブプロファイル", _subProfile);
        Row(table, "", fetch);
        Row(table, "", _recordMain);
        Row(table, "RTSP ホスト", _rtspHost);
        Row(table, "カメラ検索", Flow(search, _found));
        Row(table, "―― 全チャンネル共通 ――", new Label());
        Row(table, "録画フォルダ", Flow(_recordDir, browse));
        Row(table, "分割", _split);
        Row(table, "保存日数", _retention);
        Row(table, "分割表示", _layout);
        Row(table, "", Flow(_save, _cancel, _status));

        // The fill table is added before the left-docked list, so the list docks first and the
        // table takes the remaining space.
        Controls.Add(table);
        Controls.Add(_channels);

        _recordDir.Text = _settings.RecordDirectory;
        // A stored value not found among the choices selects the first one, and Save then writes
        // that choice back.
        _split.SelectedIndex = Math.Max(0, Array.IndexOf(AppSettings.SplitHourChoices, _settings.SplitHours));
        _retention.Value = Math.Min(_retention.Maximum, _settings.RetentionDays);
        _layout.SelectedIndex = Math.Max(0, Array.IndexOf(Layouts, _settings.Layout));

        // Display names are captured once here and are not refreshed after edits on this page.
        foreach (var c in _settings.Channels) _channels.Items.Add(c.DisplayName);
        _channels.SelectedIndexChanged += (_, _) => SelectChannel();
        _found.SelectedIndexChanged += (_, _) => UseFoundDevice();
        _save.Click += (_, _) => Save();
        _cancel.Click += (_, _) => CancelRequested?.Invoke();
        // Setting the index raises SelectedIndexChanged, which loads the first channel; the
        // handlers above must already be attached.
        _channels.SelectedIndex = 0;
    }

    private static ComboBox List(IEnumerable<string> items)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        // ToArray<object> is needed because Items.AddRange takes object[].
        box.Items.AddRange(items.ToArray<object>());
        return box;
    }

    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        flow.Controls.AddRange(controls);
        return flow;
    }

    private static void Row(TableLayoutPanel table, string label, Control control)
    {
        // The table has two columns, so each label and control pair fills one row.
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        table.Controls.Add(control);
    }

    // ==================== チャンネル ====================

    private void SelectChannel()
    {
        // Must run before _current changes, so the shown values are saved to the channel they came
        // from.
        StoreChannel();
        // List positions equal Channels indexes, because the items were added in that order.
        _current = _settings.Channels[_channels.SelectedIndex];
        var c = _current;
        _title.Text = c.Title;
        _mode.SelectedIndex = (int)c.Mode;
        _ip.Text = c.IpAddress;
        _port.Value = c.Port;
        _rtspUrl.Text = c.RtspUrl;
        _user.Text = c.UserName;
        _password.Text = c.Password;
        // 候補は前のカメラのものなので消す
        _mainProfile.Items.Clear();
        _subProfile.Items.Clear();
        // Stored tokens appear as typed text until profiles are fetched again.
        _mainProfile.Text = c.MainProfile;
        _subProfile.Text = c.SubProfile;
        _recordMain.Checked = c.RecordMain;
        _rtspHost.SelectedIndex = (int)c.RtspHost;
    }

    /// <summary>入力欄の値を選択中のチャンネルへ書き戻す。</summary>
    private void StoreChannel()
    {
        if (_current is not { } c) return;
        c.Title = _title.Text.Trim();
        // These casts rely on ModeNames and HostNames following the enum order.
        c.Mode = (ReceiveMode)_mode.SelectedIndex;
        c.IpAddress = _ip.Text.Trim();
        c.Port = (int)_port.Value;
        c.RtspUrl = _rtspUrl.Text.Trim();
        c.UserName = _user.Text.Trim();
        // Unlike the other text fields, the password is not trimmed, so leading and trailing
        // spaces are kept.
        c.Password = _password.Text;
        // Token returns a picked profile's token only while the box text still equals that
        // profile's displayed text; once edited, the typed text is stored.
        c.MainProfile = Token(_mainProfile);
        c.SubProfile = Token(_subProfile);
        c.RecordMain = _recordMain.Checked;
        c.RtspHost = (RtspHostSource)_rtspHost.SelectedIndex;
    }

    /// <summary>候補から選んだときはそのトークン、手入力ならその文字列。</summary>
    private static string Token(ComboBox box) =>
        box.SelectedItem is OnvifProfile p && box.Text == p.ToString() ? p.Token : box.Text.Trim();

    private async Task FetchProfilesAsync()
    {
        _status.Text = "プロファイルを取得中…";
        try
        {
            // Uses the current, unsaved form values, so a connection can be tried before saving.
            var client = new OnvifClient(_ip.Text.Trim(), (int)_port.Value, _user.Text.Trim(), _password.Text);
            var profiles = await client.GetProfilesAsync(CancellationToken.None);
            foreach (var box in new[] { _mainProfile, _subProfile })
            {
                // Each box's text is kept across replacing its items, so a typed or stored token
                // survives the refresh.
                var text = box.Text;
                box.Items.Clear();
                box.Items.AddRange(profiles.ToArray<object>());
                box.Text = text;
            }
            _status.Text = $"プロファイル {profiles.Count} 件を取得しました";
        }
        catch (Exception ex)
        {
            _status.Text = "プロファイルを取得できません: " + ex.Message;
        }
    }

    // ==================== カメラ検索 ====================

    private async Task SearchAsync()
    {
        _status.Text = "カメラを検索中…";
        // Both lists are cleared together so that indexes in _found keep matching _devices.
        _found.Items.Clear();
        _devices.Clear();
        // Waits three seconds for probe replies before filling the list.
        _devices.AddRange(await OnvifDiscovery.ProbeAsync(TimeSpan.FromSeconds(3)));
        foreach (var d in _devices)
            _found.Items.Add($"{d.Name}（{d.Hardware}）  {d.Address}:{d.Port}");
        _status.Text = _devices.Count == 0 ? "カメラが見つかりませんでした"
                                           : $"{_devices.Count} 台見つかりました。選ぶと選択中のチャンネルに設定します";
    }

    private void UseFoundDevice()
    {
        // An index of -1, meaning nothing is selected, is ignored.
        if (_found.SelectedIndex < 0) return;
        var d = _devices[_found.SelectedIndex];
        // Only the form changes here; the channel receives the values on the next write-back, and
        // an existing title is kept.
        _mode.SelectedIndex = (int)ReceiveMode.Onvif;
        _ip.Text = d.Address;
        _port.Value = d.Port;
        if (_title.Text.Trim().Length == 0) _title.Text = d.Name;
    }

    // ==================== 共通・保存 ====================

    private void BrowseFolder()
    {
        // The dialog starts at the current folder, and its choice is applied only on OK.
        using var dlg = new FolderBrowserDialog { SelectedPath = _recordDir.Text };
        if (dlg.ShowDialog(this) == DialogResult.OK) _recordDir.Text = dlg.SelectedPath;
    }

    private void Save()
    {
        // Writes back the selected channel first, so edits made without switching channels are
        // saved too.
        StoreChannel();
        _settings.RecordDirectory = _recordDir.Text.Trim();
        // The indexes are valid because every drop-down list got a selection in the constructor.
        _settings.SplitHours = AppSettings.SplitHourChoices[_split.SelectedIndex];
        _settings.RetentionDays = (int)_retention.Value;
        _settings.Layout = Layouts[_layout.SelectedIndex];
        _settings.Normalize();
        // Handlers receive the same object this page keeps editing, so any later edit on the page
        // changes it as well.
        SaveRequested?.Invoke(_settings);
    }
}
