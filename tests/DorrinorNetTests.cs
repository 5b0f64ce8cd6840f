using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Dorrinor.Net;
using Xunit;

public class DorrinorNetTests
{
    static string Echo(HttpListenerContext c)
    {
        var body = new StreamReader(c.Request.InputStream).ReadToEnd();
        return c.Request.HttpMethod + " " + body + " " + c.Request.Headers["X-Test"] + " " + c.Request.UserAgent + " " + c.Request.Headers["Accept"] + " " + c.Request.Headers["Cookie"] + " " + c.Request.UrlReferrer;
    }

    [Fact]
    public void HttpClientPostsGetsAndKeepsCookies()
    {
        var url = TestServer.Map("/d/echo", c =>
        {
            c.Response.Headers["Date"] = "Wed, 01 Jan 2020 12:00:00 GMT";
            c.Response.AppendCookie(new Cookie("sid", "1"));
            TestServer.Write(c, Echo(c));
        });
        var hc = new HttpClient { UserAgent = "UA", Accept = "text/html", TimeOut = 5, PostEncoding = Encoding.GetEncoding("gbk") };
        hc.AddHeader("X-Test", "t");
        hc.AddPostArg("q", "中");
        // With no cookie or referrer yet the reply ends in two spaces; 中 is encoded in the gbk
        // PostEncoding as lowercase hex.
        Assert.Equal("POST q=%d6%d0 t UA text/html  ", hc.GetHtml(url, null, true));
        Assert.Equal("1", hc.Cookie.GetCookies(new Uri(url))["sid"].Value);
        // LastResponseTime is taken from the Date header the handler set.
        Assert.Equal(new DateTime(2020, 1, 1, 12, 0, 0), hc.LastResponseTime.ToUniversalTime());
        hc.InitPostArgs();
        // After InitPostArgs the body is empty but the third argument still makes it a POST, and
        // the sid cookie from the first reply now goes out.
        Assert.Equal("POST  t UA text/html sid=1 http://a.com/", hc.GetHtml(url, "http://a.com", true));
        Assert.StartsWith("GET", hc.GetHtml(url));
        hc.Reset();
        Assert.Equal(0, hc.Cookie.Count);
        // A part without '=' still counts as a cookie here unless its name is in the exclusion
        // list.
        Assert.Equal(2, HttpClient.ParseCookies("a=1; b", "a.com").Count);
        Assert.Equal(1, HttpClient.ParseCookies("a=1; b", "a.com", new System.Collections.Generic.List<string> { "b" }).Count);
        var parsed = HttpClient.ParseCookies("a=b=c; d=x,y;", "a.com");
        Assert.Equal("a=b=c; d=x%2cy", parsed.GetCookieHeader(new Uri("http://a.com/")));
    }

    [Fact]
    public void HttpClientCharsetFromMetaThenResponse()
    {
        // The gbk meta charset in the body wins over utf-8 in Content-Type; the next path has the
        // charset only in the header.
        var meta = TestServer.Map("/d/meta", c => TestServer.Write(c, Encoding.GetEncoding("gbk").GetBytes("<meta charset=\"gbk\">中文"), "text/html; charset=utf-8"));
        var header = TestServer.Map("/d/header", c => TestServer.Write(c, Encoding.GetEncoding("gbk").GetBytes("中文"), "text/html; charset=gbk"));
        var hc = new HttpClient();
        Assert.EndsWith(">中文", hc.GetHtml(meta));
        Assert.Equal("中文", hc.GetHtml(header));
        var spaced = TestServer.Map("/d/spaced", c => TestServer.Write(c, Encoding.GetEncoding("gbk").GetBytes("<meta charset=gbk >中文"), "text/html; charset=utf-8"));
        Assert.EndsWith(">中文", hc.GetHtml(spaced));
        // An unknown meta charset falls back to the header's utf-8.
        var unknown = TestServer.Map("/d/unknown", c => TestServer.Write(c, "<meta charset=\"no-such\">中文", "text/html; charset=utf-8"));
        Assert.EndsWith(">中文", hc.GetHtml(unknown));
    }

    [Fact]
    public void HttpClientFailsWithLastError()
    {
        var hc = new HttpClient();
        Assert.Null(hc.GetHtml("http://127.0.0.1:1/"));
        Assert.NotEmpty(hc.LastError);
        var file = Path.GetTempFileName();
        Assert.False(hc.SaveFile("http://127.0.0.1:1/", null, false, file));
    }

    [Fact]
    public void HttpClientDownloads()
    {
        var url = TestServer.Map("/d/file", c => TestServer.Write(c, new byte[] { 1, 2, 3 }, "application/octet-stream"));
        var hc = new HttpClient();
        string encoding = null;
        Assert.Equal(new byte[] { 1, 2, 3 }, hc.GetBuffer(url, null, false, ref encoding));
        var file = Path.GetTempFileName();
        // The file starts at 10 bytes, so reading back exactly 3 shows SaveFile replaces it rather
        // than writing over its start.
        File.WriteAllBytes(file, new byte[10]);
        Assert.True(hc.SaveFile(url, null, false, file));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
    }

    [Fact]
    public void SocketHttpReturnsWholeReply()
    {
        var url = TestServer.Map("/d/socket", c => TestServer.Write(c, Echo(c)));
        var sh = new SocketHttp("sid=9");
        sh.SetHeader("Connection", "keep-alive");
        sh.SetHeader("Connection", "close");
        // The space goes into the form body as '+'.
        sh.AddPostData("a", "b c");
        // GetHtml returns the raw reply, status line and headers included; the constructor's
        // cookie string and the referrer appear in the echoed body.
        var html = sh.GetHtml(url, Encoding.UTF8, "http://a.com/", true, Encoding.UTF8);
        Assert.StartsWith("HTTP/1.1 200 OK", html);
        Assert.Contains("POST a=b+c", html);
        Assert.Contains("sid=9 http://a.com/", html);
        Assert.Contains("\nGET", sh.GetHtml(url));
        // A fresh instance with no headers set runs on a task with a 10-second limit, so a read
        // that never ends fails the test instead of hanging it.
        var get = Task.Run(() => new SocketHttp().GetHtml(url));
        Assert.True(get.Wait(10000));
        Assert.Contains("\nGET", get.Result);
    }

    [Fact]
    public void SocketHttpSendRequest()
    {
        var url = TestServer.Map("/d/ping", c => TestServer.Write(c, "pong"));
        var sh = new SocketHttp { TimeOut = 5 };
        Assert.True(sh.SendRequest(url));
        // Both an unparsable URL and a refused connection give false.
        Assert.False(sh.SendRequest("not a url"));
        Assert.False(sh.SendRequest("http://127.0.0.1:1/"));
    }
}
