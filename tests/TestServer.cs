using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;

/// <summary>
/// The tests' HTTP server on 127.0.0.1: each test maps its own path to a handler.
/// </summary>
static class TestServer
{
    public const string Root = "http://127.0.0.1:8766";
    static readonly Dictionary<string, Action<HttpListenerContext>> handlers = new Dictionary<string, Action<HttpListenerContext>>();
    static HttpListener listener;

    public static string Map(string path, Action<HttpListenerContext> handler)
    {
        lock (handlers)
        {
            // The lock makes the first Map start the listener once, even when tests map paths at
            // the same time.
            if (listener == null)
            {
                listener = new HttpListener();
                listener.Prefixes.Add(Root + "/");
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }
            // A path mapped again replaces its earlier handler.
            handlers[path] = handler;
        }
        return Root + path;
    }

    public static void Write(HttpListenerContext context, string text, string contentType = "text/html; charset=utf-8")
    {
        Write(context, Encoding.UTF8.GetBytes(text), contentType);
    }

    public static void Write(HttpListenerContext context, byte[] bytes, string contentType)
    {
        // The content type goes first because HttpListener sends the headers with the first body
        // write, after which they can no longer change.
        context.Response.ContentType = contentType;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    static void Serve()
    {
        while (true)
        {
            var context = listener.GetContext();
            Action<HttpListenerContext> handler;
            // The handler is looked up under the lock but run outside it, so a slow handler blocks
            // neither mapping nor the next request.
            lock (handlers) handlers.TryGetValue(context.Request.Url.AbsolutePath, out handler);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Unmapped paths get 404 with an empty body; closing here ends every response, so
                // handlers never close it themselves.
                if (handler == null) context.Response.StatusCode = 404;
                else handler(context);
                context.Response.Close();
            });
        }
    }
}

/// <summary>
/// Shows controls on a real Form with its own UI thread, and waits for what lands in them.
/// </summary>
static class Ui
{
    public static System.Windows.Forms.Form Show(params System.Windows.Forms.Control[] controls)
    {
        var form = new System.Windows.Forms.Form();
        var shown = new ManualResetEvent(false);
        form.Controls.AddRange(controls);
        form.Shown += (s, e) => shown.Set();
        // Application.Run needs an STA thread; it is a background thread so a form left open does
        // not keep the test process alive.
        var thread = new Thread(() => System.Windows.Forms.Application.Run(form)) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waits up to 20 s for Shown so the controls' handles exist before tests marshal calls
        // onto them.
        shown.WaitOne(20000);
        return form;
    }

    public static bool Until(Func<bool> condition)
    {
        // Polls up to 200 times every 50 ms, about 10 s, then checks once more so the result
        // reflects the final state.
        for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(50);
        return condition();
    }
}
