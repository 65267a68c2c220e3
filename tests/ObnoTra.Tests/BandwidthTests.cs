using System.Diagnostics;
using ObnoTra.Services;

namespace ObnoTra.Tests;

public class BandwidthTests
{
    [Theory]
    [InlineData("9:05", 9, 5)]
    public void Parses_times_of_day(string text, int h, int m)
    {
        Assert.True(Bandwidth.TryParse(text, out var t));
        Assert.Equal(new TimeSpan(h, m, 0), t);
    }

    [Theory]
    [InlineData("24:00")]
    [InlineData("9")]
    [InlineData("abc")]
    [InlineData(null)]
    public void Refuses_other_text(string? text) => Assert.False(Bandwidth.TryParse(text, out _));

    [Theory]
    [InlineData("09:00", "18:00", 9, 0, true)]
    [InlineData("09:00", "18:00", 18, 0, false)]
    [InlineData("22:00", "06:00", 5, 59, true)]
    [InlineData("22:00", "06:00", 12, 0, false)]
    [InlineData("22:00", "x", 23, 0, false)]
    public void Schedule_window_picks_the_limits(string from, string to, int h, int m, bool scheduled)
    {
        var s = new Settings
        {
            DownloadLimitKB = 100, UploadLimitKB = 50, SpeedScheduleEnabled = true,
            SpeedScheduleFrom = from, SpeedScheduleTo = to, SpeedScheduleDownloadKB = 10, SpeedScheduleUploadKB = 5,
        };
        var l = Bandwidth.For(s, new TimeSpan(h, m, 0));
        Assert.Equal(scheduled ? new Bandwidth.Limits(10, 5) : new Bandwidth.Limits(100, 50), l);
        s.SpeedScheduleEnabled = false;
        Assert.Equal(new Bandwidth.Limits(100, 50), Bandwidth.For(s, new TimeSpan(h, m, 0)));
    }

    // The job: an upload stream runs no faster than the upload limit in the settings.
    [Fact]
    public async Task Upload_stream_keeps_to_the_limit()
    {
        var s = App.Settings;
        int keep = s.UploadLimitKB; bool sched = s.SpeedScheduleEnabled;
        s.UploadLimitKB = 100; s.SpeedScheduleEnabled = false;
        try
        {
            var sink = new MemoryStream();
            var data = new byte[75 * 1024];
            Random.Shared.NextBytes(data);
            var clock = Stopwatch.StartNew();
            await using (var up = Bandwidth.Upload(sink, leaveOpen: true))
                for (int i = 0; i < data.Length; i += 5 * 1024)
                    await up.WriteAsync(data.AsMemory(i, 5 * 1024));
            // 75 KB at 100 KB/s is 0.75 s, less the quarter second an idle limiter lets through.
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.4), clock.Elapsed.ToString());
            Assert.Equal(data, sink.ToArray());
        }
        finally { s.UploadLimitKB = keep; s.SpeedScheduleEnabled = sched; }
    }
}
