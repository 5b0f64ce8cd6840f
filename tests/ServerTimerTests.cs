/*
 * Tests ServerTimer against TestServer, whose /123.123 handler answers 404 with a fixed 2020 Date
 * header and counts hits, checking caching, clock labels and countdowns.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using MILELIA.Net;
using Xunit;

public class ServerTimerTests
{
    static readonly DateTime ServerTime = new DateTime(2020, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    static int hits;

    internal static ServerTimer Timer()
    {
        // Even the 404 carries the Date header the timer reads; hits shows how many requests went
        // out.
        TestServer.Map("/123.123", c => { hits++; c.Response.Headers["Date"] = "Wed, 01 Jan 2020 12:00:00 GMT"; c.Response.StatusCode = 404; });
        return new ServerTimer("127.0.0.1:8766");
    }

    [Fact]
    public void GetServerTimeKeepsTheOffset()
    {
        var st = Timer();
        // hits is reset after Timer() maps the path, because LogTests calls Timer too.
        hits = 0;
        Assert.Equal(ServerTime, st.GetServerTime().ToUniversalTime());
        Thread.Sleep(1100);
        // After 1.1 s the time has moved 1 to 2 s with no new request, so the offset is cached.
        Assert.InRange((st.GetServerTime().ToUniversalTime() - ServerTime).TotalSeconds, 1, 2);
        Assert.Equal(1, hits);
        Assert.Equal(ServerTime, st.GetServerTimeNoCache().ToUniversalTime());
        Assert.Equal(2, hits);
        // An unreachable host gives local time.
        Assert.InRange(new ServerTimer("127.0.0.1:1").GetServerTimeNoCache(), DateTime.Now.AddSeconds(-5), DateTime.Now);
    }

    [Fact]
    public void ShowTimeAndCountdownWriteLabels()
    {
        var st = Timer();
        var clock = new Label();
        var countdown = new Label();
        var passed = new Label { Text = "untouched" };
        var form = Ui.Show(clock, countdown, passed);
        DateTime? ticked = null;
        st.ShowTime(clock, t => ticked = t, "yyyy", 100);
        // 3605.9 seconds is 1 hour, 0 minutes and 5.9 seconds; time passes before the label is
        // written, hence 3 to 5 seconds.
        st.Countdown(countdown, st.GetServerTime().AddSeconds(3605.9), null, 100);
        // A target already past leaves the label untouched.
        st.Countdown(passed, st.GetServerTime().AddSeconds(-1));
        Assert.True(Ui.Until(() => clock.Text == "2020" && ticked != null));
        Assert.True(Ui.Until(() => countdown.Text != ""));
        Assert.Matches("^1时0分[345]秒$", countdown.Text);
        Assert.Equal("untouched", passed.Text);
        form.Invoke(new MethodInvoker(form.Close));
    }
}
