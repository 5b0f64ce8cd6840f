using System;
using System.Collections.Generic;
using MILELIA.Log;
using MILELIA.Net;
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

        TestServer.Map("/123.123", c => { c.Response.Headers["Date"] = "Wed, 01 Jan 2020 12:00:00 GMT"; c.Response.StatusCode = 404; });
        var server = new Loger(new ServerTimer("127.0.0.1:8766"), "yyyy");
        server.Add("a");
        server.Add("b");
        Assert.Equal("[2020] a" + Environment.NewLine + "[2020] b" + Environment.NewLine, server.GetAllLogText());
    }
}
