/*
 * Checks that Loger stamps entries with its time format and raises OnLog, and that a server-timed
 * Loger takes its year from the 2020 Date header served for ServerTimerTests.Timer.
 */
using System;
using System.Collections.Generic;
using MILELIA.Log;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LogTests
{
    [Fact]
    public void AddStampsEntriesAndFiresOnLog()
    {
        var local = new Loger("yyyy");
        var fired = new List<Log>();
        local.OnLog += (sender, log) => fired.Add(log);
        local.Add("first");
        Assert.Equal("first", Assert.Single(fired).Text);
        Assert.Equal(DateTime.Now.ToString("yyyy"), fired[0].Time);

        var server = new Loger(ServerTimerTests.Timer(), "yyyy");
        server.Add("a");
        server.Add("b");
        Assert.Equal("[2020] a" + Environment.NewLine + "[2020] b" + Environment.NewLine, server.GetAllLogText());
    }
}
