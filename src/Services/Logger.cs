/*
 * Appends timestamped lines to OnvifViewer.log in the settings folder under a lock, silently
 * skipping I/O and permission failures.
 */
using OnvifViewer.Models;

namespace OnvifViewer.Services;

/// <summary>日時付きでログファイルに追記し、Logged で画面（ステータスバー）にも知らせる。どのスレッドからでも呼べる。</summary>
public static class Logger
{
    private static readonly object Gate = new();

    public static event Action<string>? Logged;

    public static void Info(string message)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(SettingsStore.AppDataDir);
                File.AppendAllText(Path.Combine(SettingsStore.AppDataDir, "OnvifViewer.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (IOException) { }   // ログが書けなくても本体は止めない
            catch (UnauthorizedAccessException) { }
        }
        // Raised outside the lock on the caller's thread, even when the write failed; UI handlers
        // must marshal to the UI thread themselves.
        Logged?.Invoke(message);
    }
}
