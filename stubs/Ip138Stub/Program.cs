// Stand-in for the ip138 IP look-up site, serving IPHelper on this machine only. It answers
// /ips138.asp?ip=X and /ip2city.asp from the range table in ipranges.txt beside it, and 404 to
// anything else. Start it with the address to listen on, e.g. http://127.0.0.1:8138/
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Ip138Stub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var table = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ipranges.txt"))
                .Where(line => line.Trim() != "" && !line.StartsWith("#"))
                .Select(line => line.Split(new[] { ' ' }, 3)).ToList();
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8138/");
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                string page = null;
                if (context.Request.Url.AbsolutePath == "/ips138.asp")
                {
                    var ip = context.Request.QueryString["ip"];
                    page = "<h1>" + ip + "</h1><ul class=\"ul1\"><li>本站数据：" + Find(table, ip) + "</li></ul>";
                }
                else if (context.Request.Url.AbsolutePath == "/ip2city.asp")
                {
                    var ip = context.Request.RemoteEndPoint.Address.ToString();
                    page = "您的IP是：[" + ip + "] 来自：" + Find(table, ip);
                }
                context.Response.StatusCode = page == null ? 404 : 200;
                context.Response.ContentType = "text/html; charset=utf-8";
                var body = Encoding.UTF8.GetBytes("<html><body>" + (page ?? "Not Found") + "</body></html>");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string Find(System.Collections.Generic.List<string[]> table, string ip)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ip ?? "", out address)) return "";
            var value = ToNumber(address);
            var row = table.FirstOrDefault(r => ToNumber(IPAddress.Parse(r[0])) <= value && value <= ToNumber(IPAddress.Parse(r[1])));
            return row == null ? "" : row[2];
        }

        static uint ToNumber(IPAddress address)
        {
            var bytes = address.GetAddressBytes();
            return bytes.Length != 4 ? 0 : (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }
    }
}
