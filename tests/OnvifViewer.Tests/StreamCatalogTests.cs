using System.IO;
using OnvifViewer.Models;
using OnvifViewer.Services;

namespace OnvifViewer.Tests;

public class StreamCatalogTests
{
    private static AppSettings Settings()
    {
        var s = new AppSettings();
        s.Normalize();
        return s;
    }

    private static void Onvif(ChannelSettings c, int camera, string password)
    {
        c.IpAddress = "127.0.0.1";
        c.Port = Cameras.Port + camera;
        c.UserName = "admin";
        c.Password = password;
    }

    [Fact]
    public async Task OnvifLookupGivesMainAndSubWithHostRuleAndCredentials()
    {
        _ = Cameras.Server;
        var s = Settings();
        Onvif(s.Channels[0], 0, Cameras.Password);
        Onvif(s.Channels[1], 1, Cameras.Password);
        s.Channels[1].RtspHost = RtspHostSource.Reported;
        s.Channels[1].SubProfile = "Profile_1";
        var catalog = new StreamCatalog();
        catalog.Reset(s);

        var first = await catalog.GetAsync(1, CancellationToken.None);
        var second = await catalog.GetAsync(2, CancellationToken.None);

        // カメラは localhost で報告する。既定（Configured）では設定した IP に差し替わる
        Assert.Equal("http://admin:p%40ss@127.0.0.1:19081/main", first.Main);
        Assert.Equal("http://admin:p%40ss@127.0.0.1:19082/sub", first.Sub);
        Assert.Equal("http://admin:p%40ss@localhost:19083/main", second.Main);
        Assert.Equal(second.Main, second.Sub);
    }

    [Fact]
    public async Task WrongPasswordFailsWithCameraReasonAndIsNotKept()
    {
        _ = Cameras.Server;
        var s = Settings();
        Onvif(s.Channels[0], 0, "wrong");
        var catalog = new StreamCatalog();
        catalog.Reset(s);

        var ex = await Assert.ThrowsAsync<IOException>(() => catalog.GetAsync(1, CancellationToken.None));
        Assert.Contains("Sender not Authorized", ex.Message);

        s.Channels[0].Password = Cameras.Password;
        Assert.EndsWith("/main", (await catalog.GetAsync(1, CancellationToken.None)).Main);
    }

    [Fact]
    public async Task RtspModeAddsEscapedCredentialsOnlyWhenUrlHasNone()
    {
        var s = Settings();
        s.Channels[0].Mode = ReceiveMode.Rtsp;
        s.Channels[0].RtspUrl = "rtsp://cam.example:8554/live?ch=1";
        s.Channels[0].UserName = "u s";
        s.Channels[0].Password = "a:b";
        s.Channels[1].Mode = ReceiveMode.Rtsp;
        s.Channels[1].RtspUrl = "rtsp://x:y@cam.example/live";
        s.Channels[1].UserName = "other";
        var catalog = new StreamCatalog();
        catalog.Reset(s);

        var first = await catalog.GetAsync(1, CancellationToken.None);
        var second = await catalog.GetAsync(2, CancellationToken.None);

        Assert.Equal("rtsp://u%20s:a%3Ab@cam.example:8554/live?ch=1", first.Main);
        Assert.Equal(first.Main, first.Sub);
        Assert.Equal("rtsp://x:y@cam.example/live", second.Main);
    }
}
