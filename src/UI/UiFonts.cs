/*
 * One shared 10-point Yu Gothic UI font, created once per process.
 */
namespace OnvifViewer.UI;

/// <summary>UI 共通のフォント。</summary>
internal static class UiFonts
{
    public static readonly Font Normal = new("Yu Gothic UI", 10f);
}
