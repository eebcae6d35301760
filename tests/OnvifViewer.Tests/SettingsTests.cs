using System.IO;
using OnvifViewer.Models;

namespace OnvifViewer.Tests;

public class SettingsTests
{
    [Fact]
    public void NormalizeRebuildsSixteenChannelsAndFixesRanges()
    {
        var s = new AppSettings
        {
            Channels =
            {
                new ChannelSettings { Number = 3, Title = "first", Port = 0 },
                new ChannelSettings { Number = 3, Title = "second" },
                new ChannelSettings { Number = 17, Title = "foreign" },
                new ChannelSettings { Number = 1, Port = 70000 },
                new ChannelSettings { Number = 2, Port = 8080 },
            },
            SplitHours = 5,
            RetentionDays = 0,
            Layout = (ViewLayout)2,
        };

        s.Normalize();

        Assert.Equal(Enumerable.Range(1, 16), s.Channels.Select(c => c.Number));
        Assert.Equal("first", s.Channels[2].Title);
        Assert.DoesNotContain(s.Channels, c => c.Title is "second" or "foreign");
        Assert.Equal(new[] { 80, 8080, 80 }, s.Channels.Take(3).Select(c => c.Port));
        Assert.Equal(1, s.SplitHours);
        Assert.Equal(3, s.RetentionDays);
        Assert.Equal(ViewLayout.Four, s.Layout);

        s.SplitHours = 6;
        s.RetentionDays = 30;
        s.Layout = ViewLayout.Three;
        s.Normalize();
        Assert.Equal((6, 30, ViewLayout.Three), (s.SplitHours, s.RetentionDays, s.Layout));
    }

    [Fact]
    public void SaveAndLoadKeepPasswordWithoutPlainTextInFile()
    {
        var s = new AppSettings();
        s.Normalize();
        s.Channels[1].UserName = "admin";
        s.Channels[1].Password = "Secr3t-pw-42";
        s.Layout = ViewLayout.One;

        SettingsStore.Save(s);
        var text = File.ReadAllText(Path.Combine(SettingsStore.AppDataDir, "settings.json"));
        var loaded = SettingsStore.Load();

        Assert.DoesNotContain("Secr3t-pw-42", text);
        Assert.Equal("Secr3t-pw-42", loaded.Channels[1].Password);
        Assert.Equal("admin", loaded.Channels[1].UserName);
        Assert.Equal(ViewLayout.One, loaded.Layout);
    }
}
