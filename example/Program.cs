// A short example of the five parts, run against the ip138 stand-in (stubs/Ip138Stub) on 127.0.0.1:8138.
using System;
using System.Threading;
using MILELIA.Common;
using MILELIA.Log;
using MILELIA.Net;
using MILELIA.TcpNet;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            string site = "http://127.0.0.1:8138/";
            Loger log = new Loger(new ServerTimer("127.0.0.1:8138"));
            log.OnLog += (sender, entry) => Console.WriteLine("[" + entry.Time + "] " + entry.Text);

            //托管一个服务器，把客户端发来的文字原样送回
            NetServer srv = new NetServer(3333);
            // Each accepted client gets its own echo handler and must be told to start receiving.
            srv.OnConnect += delegate(object sender, ClientEventArgs e)
            {
                e.Client.OnReceiveText += (subSender, subE) => subE.Client.Send(subE.Text);
                e.Client.StartReceive();
            };
            srv.Start();
            // Main waits up to 5 seconds for the echo before closing both ends.
            ManualResetEvent echoed = new ManualResetEvent(false);
            NetClient cl = new NetClient();
            cl.OnReceiveText += (sender, e) => { log.Add("NetServer echoed: " + e.Text); echoed.Set(); };
            cl.Connect(NetServer.GetLocalIP(), 3333);
            cl.StartReceive();
            cl.Send("你好, NetServer");
            echoed.WaitOne(5000);
            cl.Close();
            srv.Close();

            log.Add("IEHttpClient: " + new IEHttpClient().Get(site + "ip2city.asp"));
            // Both URLs must point at the server on port 8138 before GetLocPos is called.
            IPHelper.PosByIPUrl = site + "ips138.asp?ip=";
            IPHelper.LocalIPUrl = site + "ip2city.asp";
            log.Add("IPHelper.GetLocPos: " + IPHelper.GetLocPos());
            log.Add("Public.MD5(\"abc\"): " + Public.MD5("abc"));
            // Dorrinor.Net has its own HttpClient, here fetching the same look-up page.
            log.Add("Dorrinor.Net: " + new Dorrinor.Net.HttpClient().GetHtml(site + "ips138.asp?ip=202.96.130.1"));
        }
    }
}
