/*
 * Sends HTTP GET or form POST requests through HttpWebRequest. Headers, form arguments and a
 * cookie container are instance state that each call reuses until Reset or InitPostArgs clears it.
 * GetBuffer is the single path to the network: it builds the request from that state, lets a
 * BeforeSend handler adjust it, writes the URL-encoded body, decompresses gzip or deflate replies
 * and returns the raw bytes, storing any failure in LastError instead of throwing. SaveFile writes
 * those bytes to a file, and GetHtml turns them into text using a meta charset tag, the response
 * charset or the system default. A static constructor switches on lenient response header parsing
 * once, before any instance exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Dorrinor.Net
{
    public class HttpClient
    {

        /// <summary>
        /// Uses reflection to reach the framework's internal settings section and sets its private
        /// useUnsafeHeaderParsing field, which affects every request in the process. It returns
        /// true only when the assembly, the internal type, its static Section instance and the
        /// field are all found. If any one of them is missing, it returns false and changes
        /// nothing.
        /// </summary>
        private static bool SetAllowUnsafeHeaderParsing()
        {
            //Get the assembly that contains the internal class
            Assembly aNetAssembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
            if (aNetAssembly != null)
            {
                //Use the assembly in order to get the internal type for the internal class
                Type aSettingsType = aNetAssembly.GetType("System.Net.Configuration.SettingsSectionInternal");
                if (aSettingsType != null)
                {
                    //Use the internal static property to get an instance of the internal settings class.
                    //If the static instance isn't created allready the property will create it for us.
                    object anInstance = aSettingsType.InvokeMember("Section",
                      BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[] { });

                    if (anInstance != null)
                    {
                        //Locate the private bool field that tells the framework is unsafe header parsing should be allowed or not
                        FieldInfo aUseUnsafeHeaderParsing = aSettingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (aUseUnsafeHeaderParsing != null)
                        {
                            aUseUnsafeHeaderParsing.SetValue(anInstance, true);
                            return true;
                        }
                    }

                }
            }
            return false;
        }
        
        /// <summary>
        /// Runs once, before the class is first used. The result of SetAllowUnsafeHeaderParsing is
        /// ignored, so if the lookup fails, requests still proceed with the framework's normal
        /// header parsing.
        /// </summary>
        static HttpClient()
        {
            SetAllowUnsafeHeaderParsing();
        }

        /// <summary>
        /// Key/value pairs are kept in lists rather than a dictionary, so duplicate keys are kept
        /// and are sent in the order they were added.
        /// </summary>
        protected struct KV
        {
            public string key;
            public string value;
        }

        /// <summary>
        /// 错误消息
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Cookies
        /// </summary>
        public CookieContainer Cookie { get; set; }

        /// <summary>
        /// post参数编码方式
        /// </summary>
        public Encoding PostEncoding
        {
            get { return postEncoding; }

            set { postEncoding = value; }
        }

        /// <summary>
        /// The value is in seconds. GetBuffer multiplies it by 1000 for HttpWebRequest.Timeout, so
        /// the default of 30 becomes 30000 ms.
        /// </summary>
        public int TimeOut
        {
            get { return timeOut; }

            set { timeOut = value; }
        }

        /// <summary>
        /// 最后一次响应时间
        /// </summary>
        public DateTime LastResponseTime { get; set; }

        /// <summary>
        /// User_Agent
        /// </summary>
        public string UserAgent { get; set; }

        /// <summary>
        /// Sent as the Accept header of every request built by GetBuffer.
        /// </summary>
        public string Accept
        {
            get { return accept; }

            set { accept = value; }
        }

        /// <summary>
        /// 发送请求前的处理委托
        /// </summary>
        protected event BeforeSendHandle BeforeSend;
        /// <summary>
        /// Handlers get the fully configured request before its method, content type and body are
        /// set, so the POST settings applied afterwards override any values a handler gives those.
        /// </summary>
        protected delegate void BeforeSendHandle(HttpWebRequest request);

        /// <summary>
        /// http头
        /// </summary>
        protected List<KV> headers;

        /// <summary>
        /// post参数
        /// </summary>
        protected List<KV> postArgs;
        /// <summary>
        /// The encoding used when URL-encoding form keys and values. With UTF-8, "é" becomes
        /// "%c3%a9".
        /// </summary>
        private Encoding postEncoding = Encoding.UTF8;
        protected int timeOut = 30;
        protected string accept = "*/*";


        /// <summary>
        /// 生成请求参数
        /// </summary>
        /// <returns></returns>
        protected string GetPostData()
        {
            // Returns null rather than an empty string when there are no arguments. GetBuffer then
            // sends a POST with ContentLength 0 and never opens the request stream.
            if (postArgs.Count == 0) return null;
            List<string> args = new List<string>();

            foreach (var kv in postArgs)
            {
                // For example, the pairs ("a","1 2") and ("b","x&y") give "a=1+2&b=x%26y".
                args.Add(string.Format("{0}={1}", HttpUtility.UrlEncode(kv.key, PostEncoding), HttpUtility.UrlEncode(kv.value, PostEncoding)));
            }

            return string.Join("&", args.ToArray());

        }

        /// <summary>
        /// Reset creates the lists and the cookie container, so a new instance is ready to use
        /// without any further setup.
        /// </summary>
        public HttpClient()
        {
            Reset();
        }

        /// <summary>
        /// Splits on ';' then on the first '=', so "a=b=c" becomes a cookie "a" with value "b=c".
        /// Keys in expKeyList are skipped.
        /// </summary>
        public static CookieContainer ParseCookies(string cookies, string domain, List<string> expKeyList = null)
        {
            var cookieCtnr = new CookieContainer();
            if (string.IsNullOrEmpty(cookies)) return cookieCtnr;
            var cookieRows = cookies.Split(';');
            foreach (var cr in cookieRows)
            {
                var kv = cr.Split(new char[] { '=' }, 2);
                // A segment with no '=' gives a cookie with an empty value; an empty segment, as
                // produced by a trailing ';', is skipped.
                if (kv[0].Trim() == "") continue;
                string value = kv.Length > 1 ? kv[1].Trim() : "";
                // The container rejects commas in a value, so such values are URL-encoded.
                if (value.Contains(",")) value = HttpUtility.UrlEncode(value);
                Cookie cookie = new Cookie(kv[0].Trim(), value);
                // Every cookie is given the same domain, whatever domain the string came from.
                cookie.Domain = domain;

                // Excluded keys are matched after trimming and are case-sensitive, because
                // List.Contains uses ordinary string equality.
                if (expKeyList != null && expKeyList.Contains(kv[0].Trim()))
                {
                    continue;
                }

                cookieCtnr.Add(cookie);
            }
            return cookieCtnr;
        }

        /// <summary>
        /// 清除缓存
        /// </summary>
        public void Reset()
        {
            // Reset creates new collections instead of clearing the old ones. Cookies collected
            // from earlier responses are therefore dropped along with the headers and form
            // arguments.
            LastError = "";
            headers = new List<KV>();
            postArgs = new List<KV>();
            Cookie = new CookieContainer();
        }

        /// <summary>
        /// 清除post参数
        /// </summary>
        public void InitPostArgs()
        {
            // Only form arguments are cleared. Headers and cookies carry over to the next request.
            postArgs.Clear();
        }

        /// <summary>
        /// 添加http头
        /// </summary>
        /// <param name="hKey"></param>
        /// <param name="hValue"></param>
        public void AddHeader(string hKey, string hValue)
        {
            KV kv = new KV();
            kv.key = hKey;
            kv.value = hValue;
            // Headers build up across calls. Restricted names such as User-Agent or Referer make
            // request.Headers.Add throw inside GetBuffer, which then returns null with LastError
            // set.
            headers.Add(kv);
        }

        /// <summary>
        /// 添加post参数
        /// </summary>
        /// <param name="pKey"></param>
        /// <param name="pValue"></param>
        public void AddPostArg(string pKey, string pValue)
        {
            KV kv = new KV();
            kv.key = pKey;
            kv.value = pValue;
            // Arguments stay in the list after a request is sent, so a later POST resends them
            // unless InitPostArgs is called first.
            postArgs.Add(kv);
        }


        /// <summary>
        /// 保存文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="referer"></param>
        /// <param name="isPost"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool SaveFile(string url, string referer, bool isPost, string fileName)
        {
            bool baseRet = false;
            string encoding = null;
            byte[] buffer = GetBuffer(url, referer, isPost, ref encoding);
            // A failed download leaves LastError set and creates no file.
            if (buffer == null) return false;
            FileStream fs = null;
            try
            {
                // FileMode.Create overwrites an existing file. Errors from opening or writing the
                // file are not caught here, unlike network errors, so they reach the caller.
                fs = new FileStream(fileName, FileMode.Create);
                fs.Write(buffer, 0, buffer.Length);
                baseRet = true;
            }
            finally
            {
                if (fs != null) fs.Close();
            }
            return baseRet;
        }

        /// <summary>
        /// 获取下载的数据字节流
        /// </summary>
        /// <param name="url"></param>
        /// <param name="referer"></param>
        /// <param name="isPost"></param>
        /// <returns></returns>
        public byte[] GetBuffer(string url, string referer, bool isPost, ref string encoding)
        {
            HttpWebResponse response = null;
            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Headers are cleared first so that only the stored headers and the properties set
                // below are sent.
                request.Headers.Clear();
                // Sharing the instance's container means cookies set by responses, including
                // redirect hops, are stored and sent on later calls.
                request.CookieContainer = Cookie;

                foreach (var hk in headers)
                {
                    request.Headers.Add(hk.key, hk.value);
                }
                request.AllowAutoRedirect = true;
                if (referer != null)
                {
                    // Building a Uri checks the referer. A relative or malformed value throws,
                    // which leads to the catch block and a null result.
                    request.Referer = new Uri(referer).AbsoluteUri;
                }
                if (null == UserAgent)
                {
                    request.UserAgent =
                        @"Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022; .NET4.0C; .NET4.0E; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)";
                }
                else
                {
                    request.UserAgent = UserAgent;
                }

                request.Accept = accept;
                // Converts the timeout from seconds to the milliseconds HttpWebRequest expects.
                request.Timeout = TimeOut * 1000;

                if (BeforeSend != null)
                {
                    BeforeSend(request);
                }

                if (isPost == true)
                {
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    string postData = GetPostData();
                    if (postData == null) request.ContentLength = 0;
                    else
                    {
                        // URL encoding has already reduced the body to ASCII, so ASCII bytes are
                        // exact. PostEncoding only decides how non-ASCII characters were
                        // percent-encoded.
                        byte[] bPost = System.Text.ASCIIEncoding.ASCII.GetBytes(postData);
                        request.ContentLength = bPost.Length;
                        Stream s = request.GetRequestStream();
                        try
                        {
                            s.Write(bPost, 0, bPost.Length);
                        }
                        finally
                        {
                            s.Close();
                        }
                    }

                }
                else request.Method = "GET";

                // GetResponse throws a WebException for error statuses such as 404 or 500, and the
                // catch block handles it.
                response = (HttpWebResponse)request.GetResponse();

                // The Content-Encoding header is lowercased before the switch. Any other value,
                // including an empty one, is read without decompression.
                string compressType = response.ContentEncoding.ToLower();
                Stream stream = null;
                switch (compressType)
                {
                    case "gzip":
                        {
                            stream = new System.IO.Compression.GZipStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
                            break;
                        }
                    case "deflate":
                        {
                            stream = new System.IO.Compression.DeflateStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress);
                            break;
                        }
                    default:
                        {
                            stream = response.GetResponseStream();
                            break;
                        }
                }
                // CharacterSet comes from the Content-Type header and is passed back through the
                // ref parameter for GetHtml to use.
                encoding = response.CharacterSet;

                // The body is copied in 10 KB blocks until Read returns 0. A 25,000-byte body
                // takes reads of 10240, 10240 and 4520 bytes, then one more that returns 0.
                int BlockSize = 1024 * 10;
                MemoryStream ms = new MemoryStream(BlockSize);
                byte[] allBuffer = new byte[BlockSize];
                while (true)
                {
                    int length = stream.Read(allBuffer, 0, BlockSize);
                    if (length == 0) break;

                    ms.Write(allBuffer, 0, length);
                }

                stream.Close();

                // The Date header is parsed with DateTime.Parse in the current culture. If parsing
                // throws, the catch block returns null even though the body has already been read.
                if (response.Headers["Date"] != null)
                {
                    this.LastResponseTime = DateTime.Parse(response.Headers["Date"]);
                }
                response.Close();

                request.Abort();

                byte[] ret = ms.ToArray();
                ms.Close();

                return ret;
            }
            catch (Exception e)
            {
                // Every failure ends here, and the only record kept is the exception message.
                LastError = e.Message;
                // The response, or the one an error status comes with, is closed so that its
                // connection goes back to the pool.
                WebException we = e as WebException;
                if (we != null && we.Response != null) we.Response.Close();
                if (response != null) response.Close();
                return null;
            }
        }

        /// <summary>
        /// 根据参数发送请求并获取html
        /// </summary>
        /// <param name="url"></param>
        /// <param name="referer"></param>
        /// <param name="isPost"></param>
        /// <param name="codeType"></param>
        /// <returns></returns>
        public string GetHtml(string url, string referer = null, bool isPost = false, Encoding codeType = null)
        {
            string encoding = null;
            byte[] buffer = GetBuffer(url, referer, isPost, ref encoding);
            if (buffer == null) return null;
            // An encoding supplied by the caller skips all detection.
            if (codeType == null)
            {
                // The bytes are decoded with the system default only to search for a meta tag.
                // Charset names are ASCII, so they come through with any ASCII-compatible default.
                string html = Encoding.Default.GetString(buffer);
                // Captures "utf-8" from <meta charset="utf-8">, and "gb2312" from
                // content="text/html; charset=gb2312". A charset in a meta tag takes precedence
                // over the one in the response header.
                string pattern = @"<meta[^>]*?charset\s*=\s*['|""]?(?<charset>[^'""/>]*)";
                Match mc = Regex.Match(html, pattern, RegexOptions.IgnoreCase);
                if (mc.Success && mc.Groups["charset"].Value.Trim() != "")
                {
                    // An unknown name leaves codeType null, so the response's charset is used.
                    try { codeType = Encoding.GetEncoding(mc.Groups["charset"].Value.Trim()); }
                    catch (ArgumentException) { }
                }
                if (codeType == null)
                {
                    // Without a charset in the response the system default is used.
                    codeType = string.IsNullOrEmpty(encoding) ? Encoding.Default : Encoding.GetEncoding(encoding);
                }
            }

            // For example, a page declaring gb2312 is decoded here with that code page, whatever
            // the response header says.
            return codeType.GetString(buffer);
        }

    }

}
