using OnvifCamera;

// WinForms のコントロールと共有の代役カメラを使うので、テストは順に走らせる
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnvifViewer.Tests;

/// <summary>テスト全体で共有する代役カメラ 2 台（映像なし）。127.0.0.1:18081–18082。</summary>
internal static class Cameras
{
    public const int Port = 18081;
    public const string Password = "p@ss";
    public static readonly CameraServer Server = CameraServer.Start(2, Port, "admin", Password);
}
