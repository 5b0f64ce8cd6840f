/*
 * Tests the MILELIA.Net clients against handlers mapped on TestServer under /n/, plus a bare TCP
 * proxy, the Ip138Stub server and a PictureBox on a live form. Login and Echo map reusable paths
 * and return their URLs; calling them again only replaces the same handlers. Each fact builds its
 * own clients, so only cookies, post data and settings set within that fact carry between its
 * requests. Replies are plain text joining the request's method, body, headers or cookies, so one
 * string checks several things the client sent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MILELIA.Net;
using Xunit;
using HttpClient = MILELIA.Net.HttpClient;

public class NetTests
{
    /// <summary>
    /// The root path sets sid and redirects with 302 to /n/home, which echoes the method and Cookie
    /// header; the URL returned is the root.
    /// </summary>
    static string Login()
    {
        TestServer.Map("/n/home", c => TestServer.Write(c, "home " + c.Request.HttpMethod + " " + c.Request.Headers["Cookie"]));
        return TestServer.Map("/", c =>
        {
            c.Response.AppendHeader("Set-Cookie", "sid=abc; path=/");
            c.Response.StatusCode = 302;
            c.Response.RedirectLocation = "/n/home";
        });
    }

    static string Echo()
    {
        return TestServer.Map("/n/echo", c => TestServer.Write(c, c.Request.HttpMethod + " " + new StreamReader(c.Request.InputStream).ReadToEnd() + " " + c.Request.Headers["X-A"] + " " + c.Request.UrlReferrer));
    }

    [Fact]
    public void BrowsersFollowRedirectsAndSendCookies()
    {
        var login = Login();
        // Every client type must act alike: the POST to the root is followed as a GET to /n/home
        // carrying the cookie set on the redirect, and LastAccessUrl names the final URL.
        foreach (var hc in new HttpClient[] { new HttpClient(), new IEHttpClient(), new FFHttpClient(), new IPhoneHttpClient(), new MyHttpClient1() })
        {
            hc.AddPostData("a", "1");
            Assert.Equal("home GET sid=abc", hc.Post(login));
            Assert.Equal(TestServer.Root + "/n/home", hc.LastAccessUrl);
            Assert.Equal(HttpStatusCode.OK, hc.Status);
            Assert.Equal("sid=abc", hc.Cookie.GetStringCookies());
            Assert.Equal("home GET sid=abc", hc.GetNotNull(TestServer.Root + "/n/home"));
        }
    }

    [Fact]
    public void PostDataEventsAndProxy()
    {
        var url = Echo();
        var hc = new IEHttpClient { PostEncoding = Encoding.GetEncoding("gbk") };
        string after = null;
        // BeforeRequest runs before sending, so its header reaches the server; AfterRequest sees
        // the response.
        hc.BeforeRequest += (request, u, referer) => request.Headers["X-A"] = "b";
        hc.AfterRequest += (request, response, referer) => after = response.ContentType;
        hc.AddPostData("q", "x");
        // A second value for q replaces the first, so the body holds a single q.
        hc.AddPostData("q", "中");
        // An empty key adds the value alone, its space as '+', giving q=%d6%d0&v+w.
        hc.AddPostData("", "v w");
        hc.AddPostData("gone", "1");
        hc.RemovePostData("gone");
        Assert.Equal("中", hc.GetPostDataByKey("q"));
        Assert.Null(hc.GetPostDataByKey("gone"));
        Assert.Equal("POST q=%d6%d0&v+w b http://a.com/", hc.PostNotNull(url, "http://a.com/"));
        Assert.Equal("text/html; charset=utf-8", after);
        hc.ClearPostData();
        // After ClearPostData the request is still a POST, with an empty body and no referrer.
        Assert.Equal("POST  b ", hc.Post(url));
        // A bare TcpListener plays the proxy: it reads only the request line and sends a fixed
        // two-byte reply, so proxied.test is never looked up.
        var proxy = new TcpListener(IPAddress.Loopback, 8767);
        proxy.Start();
        string line = null;
        new Thread(() =>
        {
            using (var client = proxy.AcceptTcpClient())
            {
                line = new StreamReader(client.GetStream()).ReadLine();
                var reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 2\r\n\r\nok");
                client.GetStream().Write(reply, 0, reply.Length);
            }
        }).Start();
        hc.Proxy = new WebProxy("http://127.0.0.1:8767");
        Assert.Equal("ok", hc.Get("http://proxied.test/page"));
        // Through a proxy the request line carries the absolute URL.
        Assert.Equal("GET http://proxied.test/page HTTP/1.1", line);
        proxy.Stop();
    }

    [Fact]
    public void ErrorPagesRedirectsAndTimeOut()
    {
        var missing = TestServer.Map("/n/missing", c => { c.Response.StatusCode = 404; TestServer.Write(c, "missing"); });
        var hc = new HttpClient();
        // By default an error status gives null and sets LastError; GetExceptionHtml returns the
        // error page's body instead.
        Assert.Null(hc.Get(missing));
        Assert.NotEmpty(hc.LastError);
        hc.GetExceptionHtml = true;
        Assert.Equal("missing", hc.Get(missing));
        Assert.Equal(HttpStatusCode.NotFound, hc.Status);
        // Each hop redirects to n+1 until n passes 60, so an answer needs 61 redirects; the
        // expected null means the client gives up before that.
        var hop = TestServer.Map("/n/hop", c =>
        {
            var n = int.Parse(c.Request.QueryString["n"]);
            if (n > 60) TestServer.Write(c, "end");
            else { c.Response.StatusCode = 302; c.Response.RedirectLocation = "/n/hop?n=" + (n + 1); }
        });
        Assert.Null(hc.Get(hop + "?n=0"));
        Assert.NotEmpty(hc.LastError);
        hc.AllowAutoRedirect = false;
        // With redirects off the 302 gives an empty body and its Location header stays readable;
        // Head returns the headers as text.
        Assert.Equal("", hc.Get(Login()));
        Assert.Equal("/n/home", hc.Headers["Location"]);
        Assert.Contains("Location: /n/home", hc.Head(Login()));
        // The handler sleeps 3 seconds, so a TimeOut of 1 must expire first and the request return
        // null.
        hc.TimeOut = 1;
        Assert.Null(hc.Get(TestServer.Map("/n/slow", c => Thread.Sleep(3000))));
    }

    /// <summary>
    /// Compresses the UTF-8 text through the wrapper that pack builds; disposing the wrapper
    /// flushes its last block, and MemoryStream.ToArray still works after the wrapper has closed
    /// the stream under it.
    /// </summary>
    static byte[] Packed(string text, Func<Stream, Stream> pack)
    {
        var ms = new MemoryStream();
        using (var stream = pack(ms))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    [Fact]
    public void DecodesCompressionAndCharset()
    {
        // Content-Encoding tells the client to inflate gzip or deflate before decoding UTF-8.
        var gzip = TestServer.Map("/n/gzip", c => { c.Response.AddHeader("Content-Encoding", "gzip"); TestServer.Write(c, Packed("gzip 中文", s => new GZipStream(s, CompressionMode.Compress)), "text/html; charset=utf-8"); });
        var deflate = TestServer.Map("/n/deflate", c => { c.Response.AddHeader("Content-Encoding", "deflate"); TestServer.Write(c, Packed("deflate 中文", s => new DeflateStream(s, CompressionMode.Compress)), "text/html; charset=utf-8"); });
        // Content-Type has no charset here, so the meta tag must choose utf-8; the next path gives
        // gbk only in the header.
        var meta = TestServer.Map("/n/meta", c => TestServer.Write(c, "<meta charset=\"utf-8\">hello 中文", "text/html"));
        var header = TestServer.Map("/n/header", c => TestServer.Write(c, Encoding.GetEncoding("gbk").GetBytes("中文"), "text/html; charset=gbk"));
        var hc = new FFHttpClient();
        Assert.Equal("gzip 中文", hc.Get(gzip));
        Assert.Equal("deflate 中文", hc.Get(deflate));
        Assert.Equal("<meta charset=\"utf-8\">hello 中文", hc.Get(meta));
        Assert.Equal("中文", hc.Get(header));
        var spaced = TestServer.Map("/n/spaced", c => TestServer.Write(c, "<meta charset=utf-8 >中文", "text/html"));
        Assert.Equal("<meta charset=utf-8 >中文", hc.Get(spaced));
        // An unknown meta charset falls back to the header's utf-8.
        var unknown = TestServer.Map("/n/unknown", c => TestServer.Write(c, "<meta charset=\"no-such\">中文", "text/html; charset=utf-8"));
        Assert.Equal("<meta charset=\"no-such\">中文", hc.Get(unknown));
    }

    [Fact]
    public void DownloadsBytes()
    {
        var url = TestServer.Map("/n/file", c => TestServer.Write(c, new byte[] { 1, 2, 3 }, "application/octet-stream"));
        var hc = new HttpClient();
        Assert.Equal(new byte[] { 1, 2, 3 }, hc.GetBuffer(url, null, HttpMethod.GET));
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[10]);
        // The 10-byte file must end up exactly 3 bytes, and a refused connection returns false.
        Assert.True(hc.SaveFile(url, null, HttpMethod.GET, file));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
        Assert.False(hc.SaveFile("http://127.0.0.1:1/", null, HttpMethod.GET, file));
    }

    [Fact]
    public void ShowNetImageFillsPictureBox()
    {
        var png = new MemoryStream();
        new Bitmap(2, 3).Save(png, ImageFormat.Png);
        var url = TestServer.Map("/n/image", c => TestServer.Write(c, png.ToArray(), "image/png"));
        var pb = new PictureBox();
        // The PictureBox must sit on a shown form with its own UI thread before ShowNetImage can
        // set its image.
        var form = Ui.Show(pb);
        int width, height;
        // The returned bytes are the PNG as served, and width and height come out as the bitmap's
        // 2 by 3.
        Assert.Equal(png.ToArray(), new IEHttpClient().ShowNetImage(pb, url, null, HttpMethod.GET, out width, out height));
        Assert.Equal(new Size(2, 3), new Size(width, height));
        Assert.Equal(new Size(2, 3), pb.Image.Size);
        var page = TestServer.Map("/n/page", c => TestServer.Write(c, "not an image"));
        // A page that is not an image runs on a task with a 10-second limit, so a hang fails the
        // test; the result must be null.
        var shown = Task.Run(() => new IEHttpClient().ShowNetImage(pb, page, null, HttpMethod.GET));
        Assert.True(shown.Wait(10000));
        Assert.Null(shown.Result);
        // The form belongs to its own thread, so it is closed through Invoke.
        form.Invoke(new MethodInvoker(form.Close));
    }

    [Fact]
    public void UpdatePostDataByFormReadsTheForm()
    {
        // Only the form named f is read: the unnamed input is skipped, the checkbox and the empty
        // select give empty strings, select s gives its selected option and select e, with none
        // selected, its first.
        var html = "<form id='other'><input name='no'></form><form name='f' action='/go'>&nbsp;<input name='a' value='1'><br><input value='x'/><input type='checkbox' name='c'>" +
            "<select name='s'><option value='1'>1</option><option value='2' selected>2</option></select><select name='e'><option value='x'>x</option></select><select name='n'></select>" +
            "<textarea name='t'>text</textarea></form>";
        var hc = new HttpClient();
        hc.AddPostData("old", "1");
        string action;
        // The last argument rewrites the page before parsing, turning the bare selected into
        // selected='selected'; the earlier old entry is dropped and action receives /go.
        Assert.True(hc.UpdatePostDataByForm(html, out action, "f", null, h => h.Replace(" selected>", " selected='selected'>")));
        Assert.Equal("/go", action);
        Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "c", "" }, { "s", "2" }, { "e", "x" }, { "n", "" }, { "t", "text" } }, hc.postDataList);
        // Without that rewrite the same page gives false and leaves the post data empty.
        Assert.False(hc.UpdatePostDataByForm(html, "f"));
        Assert.Empty(hc.postDataList);
        // Here the second argument is null and the third, a pattern, picks the div holding the
        // input.
        Assert.True(hc.UpdatePostDataByForm("<div><input name='d'></div>", null, "<div>.*</div>"));
        Assert.Equal("", hc.GetPostDataByKey("d"));
    }

    [Fact]
    public void CloneIsIndependent()
    {
        var url = TestServer.Map("/n/cookie", c => TestServer.Write(c, c.Request.Headers["Cookie"] + " " + c.Request.UserAgent));
        var hc = new IEHttpClient { TimeOut = 7 };
        hc.Cookie.AddCookies("a=1", "127.0.0.1");
        hc.AddPostData("p", "1");
        // Clone must copy cookies, post data and TimeOut so later changes to hc do not reach the
        // copy, and keep the IEHttpClient type with its user agent.
        var copy = hc.Clone();
        hc.Cookie.AddCookies("a=2", "127.0.0.1");
        hc.AddPostData("p", "2");
        hc.TimeOut = 9;
        Assert.IsType<IEHttpClient>(copy);
        Assert.Equal("1", copy.GetPostDataByKey("p"));
        Assert.Equal(7, copy.TimeOut);
        Assert.Equal("a=1 Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)", copy.Get(url));
        Assert.Equal("a=2 Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)", hc.Get(url));
    }

    [Fact]
    public void IPHelperAsksTheStandIn()
    {
        // Ip138Stub's Main loops forever, so it runs on a background thread; Until polls because
        // its listener may not be up yet.
        new Thread(() => Ip138Stub.Program.Main(new[] { "http://127.0.0.1:8138/" })) { IsBackground = true }.Start();
        IPHelper.PosByIPUrl = "http://127.0.0.1:8138/ips138.asp?ip=";
        IPHelper.LocalIPUrl = "http://127.0.0.1:8138/ip2city.asp";
        Assert.True(Ui.Until(() => IPHelper.GetLocalIP() == "127.0.0.1"));
        Assert.Equal("广东省广州市 电信", IPHelper.GetPosByIP("202.96.130.1"));
        // An address outside the range table gives an empty position.
        Assert.Equal("", IPHelper.GetPosByIP("203.0.113.5"));
        // GetLocPos joins the local IP and its position in parentheses; GetLocalPos gives the
        // position alone.
        Assert.Equal("127.0.0.1(本机地址)", IPHelper.GetLocPos());
        Assert.Equal("本机地址", new IPHelper().GetLocalPos());
    }

    [Fact]
    public void NetArgsHelperReadsMarks()
    {
        // Marks read as [prefix name:value]: with the default prefix xj_ the first mode wins,
        // &amp; becomes &, and my_b is left out.
        var url = TestServer.Map("/n/args", c => TestServer.Write(c, "[xj_mode:fast] [xj_a:1&amp;2] [xj_mode:slow] [my_b:3]"));
        var args = NetArgsHelper.GetNetArgs(url);
        Assert.Equal(new Dictionary<string, string> { { "mode", "fast" }, { "a", "1&2" } }, args);
        Assert.Equal("3", NetArgsHelper.GetNetArgs(url, "my_")["b"]);
        // A prefix with no marks gives null rather than an empty dictionary.
        Assert.Null(NetArgsHelper.GetNetArgs(url, "none_"));
    }
}
