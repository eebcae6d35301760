/*
 * Holds per-channel camera settings and app-wide recording and layout options, and stores them as
 * indented JSON with enums written as names. Passwords stay in plain text only in memory and reach
 * JSON through PasswordEnc, which encrypts them with DPAPI for the current user. Loading and
 * cloning both end in Normalize, so callers get exactly sixteen channels numbered 1 to 16 with
 * values in range.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;
using OnvifViewer.Services;

namespace OnvifViewer.Models;

/// <summary>最終的な映像の出所。ONVIF では実際に取得した RTSP で受信する。</summary>
public enum ReceiveMode { Onvif, Rtsp }

/// <summary>ONVIF のストリーム URI が示すホスト名が不正な場合の扱い。</summary>
public enum RtspHostSource { Configured, Reported }

/// <summary>
/// Each member's number is set explicitly; Normalize replaces any undefined number with Four.
/// </summary>
public enum ViewLayout { One = 1, Three = 3, Four = 4 }

public sealed class ChannelSettings
{
    public string Title { get; set; } = "";
    public int Number { get; set; }
    public ReceiveMode Mode { get; set; }
    public string IpAddress { get; set; } = "";
    public int Port { get; set; } = 80;
    public string RtspUrl { get; set; } = "";
    public string UserName { get; set; } = "";

    [JsonIgnore]
    public string Password { get; set; } = "";       // メモリ上のみ(入力欄の値)

    /// <summary>
    /// Serialized in place of Password. The getter encrypts the in-memory password on each
    /// serialization and the setter decrypts it on load. An empty password is stored as an empty
    /// string, and a value that cannot be decrypted loads as an empty password.
    /// </summary>
    public string PasswordEnc
    {
        get => Secret.Protect(Password);
        set => Password = Secret.Unprotect(value);
    }

    public string MainProfile { get; set; } = "";
    public string SubProfile { get; set; } = "";
    public bool RecordMain { get; set; }
    public RtspHostSource RtspHost { get; set; }

    /// <summary>
    /// Which field counts depends on the mode: ONVIF needs an IP address and RTSP needs a URL.
    /// Whitespace-only values count as unset.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        Mode == ReceiveMode.Onvif ? !string.IsNullOrWhiteSpace(IpAddress)
                                  : !string.IsNullOrWhiteSpace(RtspUrl);

    /// <summary>
    /// Joins every connection-related field, including the in-memory password, into one string, so
    /// two settings can be compared by string equality. Title, Number and RecordMain are left out.
    /// </summary>
    [JsonIgnore]
    public string ConnectionKey =>
        $"{Mode}|{IpAddress}|{Port}|{RtspUrl}|{UserName}|{Password}|{MainProfile}|{SubProfile}|{RtspHost}";

    /// <summary>
    /// The number is zero-padded to two digits, e.g. 3 gives CH03.
    /// </summary>
    [JsonIgnore] public string Label => $"CH{Number:00}";

    /// <summary>表示名。未入力時は CH番号のみ。</summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Title) ? Label : Label + "（" + Title.Trim() + "）";

    /// <summary>
    /// Shallow copy. All members are strings, ints, bools or enums, so the copy shares no mutable
    /// state.
    /// </summary>
    public ChannelSettings Clone() => (ChannelSettings)MemberwiseClone();
}

public sealed class AppSettings
{
    public const int ChannelCount = 16;
    /// <summary>
    /// SplitHours must be one of these; Normalize replaces any other value with 1.
    /// </summary>
    public static readonly int[] SplitHourChoices = { 1, 2, 3, 6, 12 };

    public List<ChannelSettings> Channels { get; set; } = new();
    public string RecordDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "OnvifViewer");
    public int SplitHours { get; set; } = 1;          // 1/2/3/6/12 時間で分割
    public int RetentionDays { get; set; } = 3;
    public ViewLayout Layout { get; set; } = ViewLayout.Four;

    /// <summary>欠番チャンネルの補完と、値の範囲チェック。</summary>
    public void Normalize()
    {
        // Rebuilds the list in number order 1 to 16. For each number the first matching channel is
        // kept and a missing one is filled with defaults. Entries with duplicate or out-of-range
        // numbers are dropped. A port outside 1-65535, such as 0, becomes 80.
        var list = new List<ChannelSettings>();
        for (var i = 1; i <= ChannelCount; i++)
        {
            var ch = Channels.FirstOrDefault(c => c.Number == i) ?? new ChannelSettings();
            ch.Number = i;
            if (ch.Port is < 1 or > 65535) ch.Port = 80;
            list.Add(ch);
        }
        Channels = list;
        // Invalid values fall back to defaults: SplitHours 4 becomes 1, RetentionDays 0 becomes 3,
        // and an undefined layout becomes Four.
        if (!SplitHourChoices.Contains(SplitHours)) SplitHours = 1;
        if (RetentionDays < 1) RetentionDays = 3;
        if (!Enum.IsDefined(Layout)) Layout = ViewLayout.Four;
    }

    public AppSettings Clone()
    {
        // Deep copy by a JSON round trip with the store's options. The password survives because
        // PasswordEnc is encrypted and then decrypted again. The copy is normalized like a loaded
        // file.
        var copy = JsonSerializer.Deserialize<AppSettings>(
            JsonSerializer.Serialize(this, SettingsStore.JsonOptions), SettingsStore.JsonOptions)!;
        copy.Normalize();
        return copy;
    }
}

public static class SettingsStore
{
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OnvifViewer");

    private static string FilePath => Path.Combine(AppDataDir, "settings.json");

    public static AppSettings Load()
    {
        AppSettings? s = null;
        try
        {
            // A missing file or a read or parse failure leaves s null. A failure is logged and
            // defaults are used instead of throwing.
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions);
        }
        catch (Exception ex)
        {
            Logger.Info("設定ファイルの読み込みに失敗しました: " + ex.Message);
        }
        s ??= new AppSettings();
        s.Normalize();
        return s;
    }

    public static void Save(AppSettings s)
    {
        // Writes to a temporary file first and then moves it over settings.json, so the existing
        // file is replaced in one step instead of being left half written.
        Directory.CreateDirectory(AppDataDir);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, JsonOptions));
        File.Move(tmp, FilePath, overwrite: true);
    }
}

/// <summary>カメラ password を Windows DPAPI(ユーザー範囲)で暗号化して保存。</summary>
internal static class Secret
{
    /// <summary>
    /// The same entropy must be passed to both Protect and Unprotect; data protected with a
    /// different value cannot be decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("OnvifViewer.v1");

    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    public static string Unprotect(string enc)
    {
        if (string.IsNullOrEmpty(enc)) return "";
        try
        {
            // Invalid Base64, or data from another user or machine, throws here and becomes an
            // empty password.
            var data = ProtectedData.Unprotect(Convert.FromBase64String(enc), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return "";   // 別ユーザー/別PCでは復号できない
        }
    }
}
