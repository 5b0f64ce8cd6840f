/*
 * Speaks HTTP/1.1 directly over a TCP socket, writing the request line, headers and form body as
 * text instead of using HttpWebRequest. Headers and form fields live in dictionaries, so setting a
 * key again replaces its value, and a raw cookie string is sent as a single Cookie header.
 * GetSendBytes builds the request text. SendRequest sends it and waits for one byte of reply,
 * while GetHtml reads until the server closes the connection and decodes everything it received.
 * Both connect to the first address DNS returns, and they return false or null when the URL cannot
 * be parsed or the connection, send or receive fails.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Collections.Generic;

namespace Dorrinor.Net
{
    /// <summary>
    /// 基于原始Socket构造的http数据结构类
    /// </summary>
    public class SocketHttp
    {

        /// <summary>
        /// http头
        /// </summary>
        private Dictionary<string, string> headers;
        /// <summary>
        /// post参数
        /// </summary>
        private Dictionary<string, string> postDataList;

        /// <summary>
        /// The string is sent as is, for example "a=1; b=2", with no encoding or parsing.
        /// </summary>
        public string Cookies { get; set; }

        /// <summary>
        /// A receive timeout in seconds, applied only by SendRequest. At 0 the socket waits with no
        /// time limit.
        /// </summary>
        public int TimeOut = 0;

        public SocketHttp(string cookies=null)
        {
            headers = new Dictionary<string, string>();
            postDataList = new Dictionary<string, string>();
            Cookies = cookies;
        }

        /// <summary>
        /// Writes each header as "Key: Value". AppendLine ends it with Environment.NewLine, which
        /// on Windows is the CRLF that HTTP uses.
        /// </summary>
        protected string GetHeaders()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in headers)
            {
                sb.AppendFormat("{0}: {1}", kv.Key, kv.Value).AppendLine();
            }
            return sb.ToString();
        }
        public void SetHeader(string key, string value)
        {
            // Setting an existing key replaces its value, so each header name appears only once.
            if (headers.ContainsKey(key))
            {
                headers[key] = value;
            }
            else
            {
                headers.Add(key, value);
            }
        }

        /// <summary>
        /// Same format as the form body in HttpClient: null when there are no fields, otherwise
        /// "k=v&amp;k2=v2" with both parts URL-encoded.
        /// </summary>
        protected string GetPostData(Encoding encodType)
        {
            if (postDataList.Count == 0) return null;
            List<string> args = new List<string>();

            foreach (var kv in postDataList)
            {
                args.Add(string.Format("{0}={1}", HttpUtility.UrlEncode(kv.Key, encodType), HttpUtility.UrlEncode(kv.Value, encodType)));
            }

            return string.Join("&", args.ToArray());

        }

        public void AddPostData(string key, string value)
        {
            if (postDataList.ContainsKey(key))
            {
                postDataList[key] = value;
            }
            else
            {
                postDataList.Add(key, value);
            }
        }


        /// <summary>
        /// Builds the whole request text by hand; headers are written in the order Host, Connection,
        /// custom headers, Referer, Cookie, then the body headers.
        /// </summary>
        private byte[] GetSendBytes(string url, string referer = null, bool isPost = false ,Encoding postEncodType=null)
        {
            Uri uri = new Uri(url);
            string requestType = isPost ? "POST" : "GET";

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} {1} HTTP/1.1", requestType, uri.PathAndQuery).AppendLine();
            sb.AppendFormat("Host: {0}", uri.Host);
            if (uri.Port != 80)
            {
                sb.Append(":").Append(uri.Port);
            }
            sb.AppendLine();
            // GetHtml reads until the server closes the connection, so it is asked to close after
            // the reply unless the caller set a Connection header.
            if (!headers.ContainsKey("Connection"))
            {
                sb.AppendLine("Connection: close");
            }
            string tmpHeaders=GetHeaders();
            if (!string.IsNullOrEmpty(tmpHeaders))
            {
                sb.Append(tmpHeaders);
            }
            if (referer != null)
            {
                sb.AppendFormat("Referer: {0}", referer).AppendLine();
            }

            if (Cookies != null)
            {
                sb.AppendFormat("Cookie: {0}", Cookies).AppendLine();
            }

            if (isPost)
            {
                // When no encoding is given, the system default is used here, not UTF-8.
                string post_data =GetPostData(postEncodType==null?Encoding.Default:postEncodType);
                // The length is counted on ASCII bytes, which matches the URL-encoded text one
                // byte per character. With no fields, the request has Content-Length: 0 and an
                // empty body.
                byte[] postBytes = Encoding.ASCII.GetBytes(post_data ?? "");
                sb.AppendLine("Content-Type: application/x-www-form-urlencoded");
                // The second AppendLine writes the blank line that separates the headers from the
                // body.
                sb.AppendFormat("Content-Length: {0}", postBytes.Length).AppendLine().AppendLine();
                sb.Append(post_data);
            }
            else
            {
                // A GET has no body, so only the blank line that ends the headers follows.
                sb.AppendLine();
            }

            // Header values with non-ASCII characters, such as cookies, are sent as multi-byte
            // UTF-8 sequences.
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// 发送http请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="referer"></param>
        /// <param name="isPost"></param>
        /// <param name="postEncodType"></param>
        /// <returns></returns>
        public bool SendRequest(string url, string referer = null, bool isPost = false, Encoding postEncodType = null)
        {
            Uri uri = null;
            //验证url合法
            try
            {
                uri = new Uri(url);
            }
            catch
            {
                return false;
            }
            IPHostEntry hostInfo = Dns.GetHostEntry(uri.Host);
            // Only the first address is tried, and there is no fallback to other entries.
            IPAddress address = hostInfo.AddressList[0];
            IPEndPoint ep = new IPEndPoint(address, uri.Port);

            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.ReceiveTimeout = TimeOut * 1000;
            try
            {
                s.Connect(ep);
            }
            catch
            {
                s.Close();
                return false;
            }

            // The request text is built only after the connection succeeds.
            byte[] httpPacket = GetSendBytes(url, referer, isPost,postEncodType);

            try
            {
                s.Send(httpPacket);
                //接收http头
                int len = 1;
                byte[] bytes = new byte[len];
                // Waits for a single byte, so success only means the server started to reply. The
                // rest of the response is discarded when the socket closes.
                s.Receive(bytes, len, SocketFlags.None);
                s.Shutdown(SocketShutdown.Both);
                s.Close();

                return true;
            }
            catch
            {
                s.Close();
                return false;
            }
        }

        
        /// <summary>
        /// 直接获取html字符串
        /// </summary>
        /// <param name="url"></param>
        /// <param name="htmlEncodType"></param>
        /// <param name="referer"></param>
        /// <param name="isPost"></param>
        /// <param name="postEncodType"></param>
        /// <returns></returns>
        public string GetHtml(string url, Encoding htmlEncodType = null, string referer = null, bool isPost = false, Encoding postEncodType = null)
        {
            Uri uri = null;
            //验证url合法
            try
            {
                uri = new Uri(url);
            }
            catch
            {
                return null;
            }
            IPHostEntry hostInfo = Dns.GetHostEntry(uri.Host);
            IPAddress address = hostInfo.AddressList[0];
            IPEndPoint ep = new IPEndPoint(address, uri.Port);

            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                s.Connect(ep);
            }
            catch
            {
                s.Close();
                return null;
            }

            byte[] httpPacket = GetSendBytes(url, referer, isPost, postEncodType);

            try
            {
                s.Send(httpPacket);
                //接收http头
                int len = 1024;
                int count = 0;
                byte[] bytes = new byte[len];
                StringBuilder sb = new StringBuilder();
                // The decoder keeps state between chunks, so a multi-byte character split across
                // two 1024-byte reads is still decoded correctly.
                Encoding encodType = htmlEncodType == null ? Encoding.Default : htmlEncodType;
                Decoder decoder = encodType.GetDecoder();
                // Sized to the maximum number of characters 1024 bytes can produce, so GetChars
                // always fits into this array.
                char[] chars = new char[encodType.GetMaxCharCount(len)];
                //接收响应正文
                while (true)
                {
                    count = s.Receive(bytes, bytes.Length, SocketFlags.None);
                    // Receive returns 0 once the server closes the connection, which the
                    // Connection: close header requests.
                    if (count <= 0) break;
                    int charCount = decoder.GetChars(bytes, 0, count, chars, 0);
                    sb.Append(chars, 0, charCount);
                }
                s.Shutdown(SocketShutdown.Both);
                s.Close();

                // The text includes the status line and response headers ahead of the body.
                return sb.ToString();
            }
            catch
            {
                s.Close();
                return null;
            }
        }        
    }
}
