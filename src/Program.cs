/*
 * Allows only one running copy by holding a named mutex shared across sessions, then initializes
 * LibVLC and runs the main form. If the mutex already exists or access to it is denied, it logs,
 * shows a notice and exits. The mutex stays held until the form's message loop ends.
 */
namespace OnvifViewer
{
    static class Program
    {
        /// <summary>
        /// 多重起動防止用のシステム全体（Global）ミューテックス名。
        /// "Global\" プレフィックスにより、異なるセッション/ユーザーで起動した場合も区別して検出できる。
        /// </summary>
        private const string MutexName = @"Global\OnvifViewer_SingleInstance";

        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();

            Mutex? mutex = null;
            try
            {
                try
                {
                    // Asking for initial ownership means created is true only for the first
                    // process; later launches get false and leave.
                    mutex = new Mutex(true, MutexName, out bool created);
                    if (!created)
                    {
                        ShowAlreadyRunning("OnvifViewer は既に起動しています。\n（他のユーザーやリモートデスクトップのセッションで起動している場合も含みます）");
                        return;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // 別ユーザー／別セッションが所有する Global ミューテックスが存在するものの、
                    // 権限制約でアクセスできない場合は「起動中」とみなして終了する。
                    ShowAlreadyRunning("他のユーザーまたは別のセッションで OnvifViewer が起動しています。");
                    return;
                }

                // This runs only after the instance check passes, so it runs once per process.
                LibVLCSharp.Shared.Core.Initialize(null);
                Services.Logger.Info("起動");
                Application.Run(new UI.MainForm());
                Services.Logger.Info("終了");
            }
            finally
            {
                // This runs on normal exit and on exceptions; mutex stays null when opening was
                // denied.
                mutex?.Dispose();
            }
        }

        private static void ShowAlreadyRunning(string message)
        {
            // Only the first line of the message is logged, so the bracketed second line of the
            // duplicate-launch notice is left out.
            Services.Logger.Info($"多重起動を検出したため終了: {message.Split('\n')[0]}");
            MessageBox.Show(message, "OnvifViewer",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
