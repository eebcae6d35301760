/*
 * Sets WinForms process-wide defaults, visual styles and GDI text rendering, which must precede
 * creating any window.
 */
namespace OnvifViewer;

/// <summary>
/// net48 にはない生成コードの代わり。視覚スタイルを有効にし、互換テキスト描画を切る。
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
