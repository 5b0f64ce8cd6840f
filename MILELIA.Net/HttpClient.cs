/*
 * Wraps HttpWebRequest in a stateful client that keeps cookies, pending form fields, the last
 * response headers, status and error between calls, and returns response bodies as bytes, text,
 * saved files or images. Every fetch goes through the protected GetBuffer. It builds the request,
 * raises BeforeRequest, sends postDataList URL-encoded on POST, decompresses and reads the body,
 * stores cookies, raises AfterRequest and follows Location headers by recursion. GetHtml then
 * chooses a text encoding, and UpdatePostDataByForm fills postDataList from an HTML form so a
 * later Post submits it. The subclasses only attach a static BeforeRequest handler that sets
 * request headers, and IPHelper and NetArgsHelper scrape pages through IEHttpClient with regular
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Net;
using System.Net.Security;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using MILELIA.Common;

namespace MILELIA.Net
{
	[Serializable]
	public class HttpClient
	{
		/// <summary>
		/// Uses reflection on non-public framework members to set the process-wide
		/// useUnsafeHeaderParsing flag, so responses with malformed headers are parsed rather than
		/// rejected. Returns false, leaving the setting as it was, when any type, property or field
		/// along the way is not found.
		/// </summary>
		private static bool SetAllowUnsafeHeaderParsing()
		{
			Assembly assembly = Assembly.GetAssembly(typeof(System.Net.Configuration.SettingsSection));
			if (assembly != null)
			{
				Type settingsType = assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
				if (settingsType != null)
				{
					object section = settingsType.InvokeMember("Section", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetProperty, null, null, new object[0]);
					if (section != null)
					{
						FieldInfo field = settingsType.GetField("useUnsafeHeaderParsing", BindingFlags.Instance | BindingFlags.NonPublic);
						if (field != null)
						{
							field.SetValue(section, true);
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Certificate callback for every request in the process; it accepts a server certificate
		/// only when no policy error was reported.
		/// </summary>
		public static bool CheckValidationResult(object obj, X509Certificate cer, X509Chain chain, SslPolicyErrors error)
		{
			return error == SslPolicyErrors.None;
		}

		/// <summary>
		/// Runs once before the first use of HttpClient or any subclass, so these settings apply to
		/// all requests in the AppDomain, not only to this class's. The connection limit lets up to
		/// 100 connections per host run at once.
		/// </summary>
		static HttpClient()
		{
			SetAllowUnsafeHeaderParsing();
			ServicePointManager.DefaultConnectionLimit = 100;
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
		}

		// 自定义参数 

		/// <summary>
		/// 异常时是否获取错误页面 
		/// 转发出错的时候,实施获取错误页面
		/// </summary>
		public bool GetExceptionHtml { get; set; }

		/// <summary>
		/// 是否允许自动转发 
		/// </summary>
		public bool AllowAutoRedirect { get; set; }

		/// <summary>
		/// 最后访问的URL 
		/// </summary>
		public String LastAccessUrl { get; set; }


		/// <summary>
		/// Used by GetPostData to URL-encode keys and values.
		/// </summary>
		private Encoding postEncoding = Encoding.UTF8;

		/// <summary>
		/// Form fields sent as the body of POST requests; Reset replaces the dictionary and
		/// UpdatePostDataByForm refills it.
		/// </summary>
		public Dictionary<String, String> postDataList = null;

		// 操作参数 
		protected int timeOut = 30;

		public HttpClient(bool getExceptionHtml = false, bool allowAutoRedirect = true)
		{
			GetExceptionHtml = getExceptionHtml;
			AllowAutoRedirect = allowAutoRedirect;
			// Reset must run here, or postDataList and Cookie stay null and the post-data methods
			// and GetBuffer throw.
			Reset();
		}

		/// <summary>
		/// Replaced whenever a response is read, including each redirect hop; a failed request
		/// leaves the earlier value in place.
		/// </summary>
		public WebHeaderCollection Headers { get; set; }

		/// <summary>
		/// Set only from the final, non-redirected response after its body was fully read.
		/// </summary>
		public HttpStatusCode Status { get; set; }

		public String LastError { get; set; }

		/// <summary>
		/// GetBuffer builds each request's CookieContainer from this object and writes Set-Cookie
		/// values back into it, so cookies persist across calls on one instance.
		/// </summary>
		public HttpClientCookie Cookie { get; set; }

		/// <summary>
		/// Parsed from the response Date header and passed as the reference time when cookies are
		/// stored.
		/// </summary>
		public DateTime LastResponseTime { get; set; }

		public WebProxy Proxy { get; set; }

		public Encoding PostEncoding
		{
			get { return postEncoding; }
			set { postEncoding = value; }
		}

		public int TimeOut
		{
			get { return timeOut; }
			set { timeOut = value; }
		}

		/// <summary>
		/// Raised right after the request is created, so the proxy, timeout, redirect, cookie and
		/// method settings applied afterwards replace whatever a handler sets for them, and so does
		/// the referer when one is passed.
		/// </summary>
		public event BeforeRequestHandle BeforeRequest = null;

		public delegate void BeforeRequestHandle(HttpWebRequest request, String url, String referer);

		/// <summary>
		/// Raised after the body is read and cookies stored but before a redirect is followed, so
		/// it fires once per hop.
		/// </summary>
		public event AfterRequestHandle AfterRequest = null;

		public delegate void AfterRequestHandle(HttpWebRequest request, HttpWebResponse response, String referer);

		// C# HttpWebRequest.Headers[name] = value 修改Connection 
		public static void SetHeaderValue(WebHeaderCollection header, string name, string value)
		{
			// Writes into the non-public inner NameValueCollection, which skips the check that
			// stops restricted headers such as Connection being set through the indexer; if the
			// property is not found nothing is written.
			var property = typeof(WebHeaderCollection).GetProperty("InnerCollection", BindingFlags.Instance | BindingFlags.NonPublic);
			if (property != null)
			{
				var collection = property.GetValue(header, null) as NameValueCollection;
				collection[name] = value;
			}
		}

		public virtual HttpClient Clone()
		{
			// Deep copy by round-tripping the whole object through BinaryFormatter, so the copy
			// has its own post data and cookie state; the stream is rewound to 0 before it is read
			// back.
			MemoryStream stream = new MemoryStream();
			BinaryFormatter serializer = new BinaryFormatter();
			serializer.Serialize(stream, this);
			stream.Position = 0;
			return serializer.Deserialize(stream) as HttpClient;
		}

		public void Reset()
		{
			// Replacing Cookie drops every cookie, and with them any session held in them.
			LastError = "";
			postDataList = new Dictionary<String, String>();
			Cookie = new HttpClientCookie();
		}

		public void ClearPostData()
		{
			postDataList.Clear();
		}

		public void AddPostData(String key, String value)
		{
			// A key appears at most once; the last value wins.
			if (postDataList.ContainsKey(key)) { postDataList[key] = value; }
			else { postDataList.Add(key, value); }
		}

		public String GetPostDataByKey(string key)
		{
			if (postDataList.ContainsKey(key))
			{
				return postDataList[key];
			}
			// An absent key gives null rather than an exception.
			return null;
		}

		public void RemovePostData(string key)
		{
			if (postDataList.ContainsKey(key))
			{
				postDataList.Remove(key);
			}
		}

		/// <summary>
		/// 将表单元素转成一个参数 
		/// </summary> 
		protected virtual String GetPostData()
		{
			// Null, not an empty string, makes GetBuffer send Content-Length 0 with no body.
			if (postDataList.Count == 0) return null;
			var list = new List<String>();
			foreach (var v in postDataList)
			{
				// An empty key sends its encoded value alone with no "=", so {"a":"1 2", "":"x"}
				// gives "a=1+2&x", in the dictionary's enumeration order.
				if (string.IsNullOrEmpty(v.Key))
				{
					list.Add(System.Web.HttpUtility.UrlEncode(v.Value, PostEncoding));
				}
				else
				{
					list.Add(String.Format("{0}={1}", System.Web.HttpUtility.UrlEncode(v.Key, PostEncoding), System.Web.HttpUtility.UrlEncode(v.Value, PostEncoding)));
				}
			}
			return String.Join("&", list.ToArray());
		}

		public bool SaveFile(String url, String referer, HttpMethod method, String fileName)
		{
			var buffer = GetBuffer(url, referer, method);
			// A failed download returns false before the file is opened, so no file is created or
			// truncated.
			if (buffer == null) return false;
			FileStream stream = new FileStream(fileName, FileMode.Create);
			try
			{
				stream.Write(buffer, 0, buffer.Length);
				return true;
			}
			finally
			{
				stream.Close();
			}
		}

		/// <summary>
		/// Returns the response body, or null with LastError set. encoding receives the response
		/// CharacterSet for GetHtml, and redirects counts the hops followed so far.
		/// </summary>
		protected virtual byte[] GetBuffer(String url, String referer, HttpMethod method, ref String encoding, int redirects = 0)
		{
			HttpWebResponse response = null;
			HttpWebRequest request = null;
			byte[] buffer = null;
			// Cleared first, so afterwards LastError describes only this request or its last hop.
			LastError = null;
			byte[] data = null;
			try
			{
				if (url.EndsWith(".")) { url += "%20"; }
				request = (HttpWebRequest)WebRequest.Create(url);

				if (BeforeRequest != null) { BeforeRequest(request, url, referer); }

				if (referer != null) { request.Referer = referer; }
				request.Proxy = Proxy;
				request.Timeout = TimeOut * 1000;
				// Built-in redirects are off so this method can follow Location itself and store
				// cookies from each intermediate response.
				request.AllowAutoRedirect = false;
				request.CookieContainer = Cookie.GetRequestCookies();
				// Stops Expect: 100-continue so a POST body goes out at once; the setting is on
				// the ServicePoint shared by requests to the same host.
				request.ServicePoint.Expect100Continue = false;

				if (method == HttpMethod.GET) request.Method = "GET";
				else if (method == HttpMethod.POST) request.Method = "POST";
				else request.Method = "HEAD";

				if (method == HttpMethod.POST)
				{       //如果是POST方法

					request.ContentType = "application/x-www-form-urlencoded";
					var postData = GetPostData();
					if (postData == null) request.ContentLength = 0;
					else
					{
						// ASCII is enough because GetPostData's URL-encoding leaves only ASCII
						// characters.
						data = Encoding.ASCII.GetBytes(postData);
						request.ContentLength = data.Length;
						// The body is written only after ContentLength is set, since the length
						// must be fixed before the request stream is opened.
						var stream = request.GetRequestStream();
						stream.Write(data, 0, data.Length);
						stream.Close();
					}
				}

				response = request.GetResponse() as HttpWebResponse;
			}
			catch (WebException ex)
			{
				LastError = ex.Message;
				// With GetExceptionHtml set, an error status such as 404 still has its body read
				// and returned while LastError keeps the exception message.
				if (GetExceptionHtml) { response = ex.Response as HttpWebResponse; }
			}
			catch (Exception ex)
			{
				LastError = ex.Message;
			}

			if (response != null)
			{
				LastAccessUrl = request.Address.OriginalString;
				try
				{
					// Only "gzip" and "deflate" are decompressed; any other value, including none,
					// is read as sent.
					String contentEncoding = response.ContentEncoding.ToLower();
					System.IO.Stream stream = null;
					switch (contentEncoding)
					{
						case "gzip":
							stream = new GZipStream(response.GetResponseStream(), CompressionMode.Decompress);
							break;
						case "deflate":
							stream = new DeflateStream(response.GetResponseStream(), CompressionMode.Decompress);
							break;
						default:
							stream = response.GetResponseStream();
							break;
					}

					if (response.Headers != null)
					{
						this.Headers = response.Headers;
					}
					// Handed back through the ref parameter and used by GetHtml as its second
					// choice of encoding.
					encoding = response.CharacterSet;
					var BUFFER_SIZE = 1024;
					MemoryStream ms = new MemoryStream(BUFFER_SIZE);
					byte[] block = new byte[BUFFER_SIZE];
					// Reads 1024-byte blocks until Read returns 0, e.g. a 2500-byte body takes
					// reads of 1024, 1024 and 452 bytes, then a zero read.
					while (true)
					{
						int size = stream.Read(block, 0, BUFFER_SIZE);
						if (size == 0) { break; }
						ms.Write(block, 0, size);
					}

					stream.Close();

					if (response.Headers["Date"] != null)
					{
						// An unparsable Date value throws here; the catch below sets LastError and
						// buffer stays null.
						LastResponseTime = DateTime.Parse(response.Headers["Date"]);
					}

					//读取Cookies 
					if (response.Headers["set-cookie"] != null)
					{
						string path = request.Address.LocalPath;
						// Cookies are stored against the responding URI and its path.
						Cookie.AddResponseCookies(response.Headers["set-cookie"], request.Address, path, LastResponseTime);
					}

					//获取后的处理工作 
					if (AfterRequest != null)
					{
						AfterRequest(request, response, referer);
					}

					// Any response carrying a Location header is followed, whatever its status
					// code, until a response without one arrives; past the request's
					// MaximumAutomaticRedirections (50) the call fails with LastError set.
					if (AllowAutoRedirect && response.Headers["location"] != null)
					{
						if (redirects >= request.MaximumAutomaticRedirections) throw new WebException("Too many automatic redirections were attempted.");

						var locationUrl = response.Headers["location"];
						if (!locationUrl.ToLower().StartsWith("http")) locationUrl = request.RequestUri.GetLeftPart(UriPartial.Authority) + locationUrl;
						// Each hop is a GET carrying the original referer, so post data is not
						// resent, and the recursive call's result is returned as this call's
						// result.
						return GetBuffer(locationUrl, referer, HttpMethod.GET, ref encoding, redirects + 1);
					}

					// buffer is set only after every earlier step succeeded, so any exception
					// above leaves the result null.
					buffer = ms.ToArray();
					ms.Close();
					Status = response.StatusCode;
					response.Close();

				}
				catch (Exception ex)
				{
					LastError = ex.Message;
				}
			}

			// Paths that reach here abort the request to release its connection.
			if (request != null) request.Abort();
			return buffer;
		}
		public virtual byte[] ShowNetImage(PictureBox pb, String url, String referer, HttpMethod method)
		{
			int width = 0;
			int height = 0;
			// Same as the overload below with the image size discarded.
			return ShowNetImage(pb, url, referer, method, out width, out height);
		}
		/// <summary>
		/// Decodes the bytes as an image, copies it into a new Bitmap, and assigns the copy to pb
		/// through Invoke, which blocks until the UI thread has run the assignment. width and
		/// height are the image size, or 0 on failure.
		/// </summary>
		public virtual byte[] ShowNetImage(PictureBox pb, String url, String referer, HttpMethod method,out int width, out int height)
		{
			// This retries the download until it succeeds, with no retry limit; a reply that is
			// not an image, or a picture box that cannot take it, gives null and LastError.
			byte[] buffer = null;
			while (true)
			{
				width = height = 0;
				buffer = null;
				while (buffer == null)
				{
					buffer = GetBuffer(url, referer, method);
				}
				try
				{
					MemoryStream ms = new MemoryStream(buffer);
					Bitmap bmp = new Bitmap(ms);
					// The copy no longer depends on the memory stream, so bmp can be disposed.
					Image myimage = new Bitmap(bmp);
					bmp.Dispose();
					width = myimage.Width;
					height = myimage.Height;
					if (pb != null) pb.Invoke(new MethodInvoker(delegate() { pb.Image = myimage; }));
					break;
				}
				catch (Exception ex)
				{
					LastError = ex.Message;
					return null;
				}
			}
			return buffer;
		}
		/// <summary> 
		/// 得到给定URL的HTML 
		/// </summary> 
		/// <param name="url">给定的URL 目标必须是WEB服务器, 编码必须为ASCII, 且参数必须分开</param> 
		protected string GetHtml(String url, String referer = null, bool isPost = false, Encoding encoding = null)
		{
			String contentEncoding = null;
			var buffer = GetBuffer(url, referer, isPost ? HttpMethod.POST : HttpMethod.GET, ref contentEncoding);
			if (buffer == null) return null;

			//找出编码 
			if (encoding == null)
			{
				String html = Encoding.Default.GetString(buffer);
				// An opening quote is skipped and the value stops at a quote, slash or '>', so both
				// charset="gbk" and content="text/html; charset=gbk" yield "gbk".
				var ptn = "<meta[^>]*?charset\\s*=\\s*['\"]?(?<charset>[^'\"/>]*)";
				var match = Regex.Match(html, ptn, RegexOptions.IgnoreCase);
				if (match.Success && match.Groups["charset"].Value.Trim() != "")
				{
					// An unknown name leaves encoding null, so the header's charset is used.
					try { encoding = Encoding.GetEncoding(match.Groups["charset"].Value.Trim()); }
					catch (ArgumentException) { }
				}
				if (encoding == null && !string.IsNullOrEmpty(contentEncoding))
				{
					// An unknown charset name from the response header makes GetEncoding throw
					// here, and it is not caught.
					encoding = Encoding.GetEncoding(contentEncoding);
				}
				else if (encoding == null)
				{// 如果没有指定编码,使用系统默认编码 
					encoding = Encoding.Default;
				}
			}

			return encoding.GetString(buffer);

		}

		public byte[] GetBuffer(String url, String referer, HttpMethod method)
		{
			String encoding=null;
			// Public form of GetBuffer that discards the response charset.
			return GetBuffer(url, referer, method, ref encoding);
		}
		/// <summary> 
		/// 得到URL的HEAD 
		/// </summary> 
		/// <param name="url">判定URL的合法性,长度,目标必须是WEB服务器, 编码必须为ASCII, 且参数必须分开</param> 
		public string Head(String url, String referer = null)
		{
			// A HEAD reply has an empty but non-null body, so success returns the headers
			// GetBuffer stored, formatted as text, and failure returns null.
			var buffer = GetBuffer(url, referer, HttpMethod.HEAD);
			if (buffer == null) return null;
			return Headers.ToString();
		}

		/// <summary> 
		/// 提交POST 
		/// </summary> 
		/// <param name="url">给定的URL 目标必须是WEB服务器, 编码必须为ASCII, 且参数必须分开</param> 
		public string Post(String url, String referer = null,  Encoding encoding = null)
		{
			// Sends the current postDataList; fill it first with AddPostData or
			// UpdatePostDataByForm.
			return GetHtml(url, referer, true,  encoding);
		}

		/// <summary> 
		/// 得到给定URL的GET 
		/// </summary> 
		/// <param name="url">给定的URL 目标必须是WEB服务器, 编码必须为ASCII, 且参数必须分开</param> 
		public string Get(String url, String referer = null, Encoding encoding = null)
		{
			return GetHtml(url, referer, false, encoding);
		}
		/// <summary> 
		/// 得到给定URL的HTML,如果为空,则获取下一次 
		/// </summary> 
		/// <param name="url">给定的URL 目标必须是WEB服务器, 编码必须为ASCII, 且参数必须分开</param> 
		public string GetNotNull(String url, String referer = null, Encoding encoding = null)
		{
			string html = null;
			// Calls Get again, with no delay or limit, until a non-null result comes back.
			while (html == null)
			{
				html = Get(url, referer, encoding);
			}
			return html;
		}
		/// <summary> 
		/// 提交POST 
		/// </summary> 
		/// <param name="url">给定的URL 目标必须是WEB服务器, 编码必须为ASCII, 且参数必须分开</param> 
		public string PostNotNull(String url, String referer = null, Encoding encoding = null)
		{
			string html = null;
			while (html == null)
			{
				// Each attempt resends the same postDataList.
				html = Post(url, referer, encoding);
			}
			return html;
		}

		/// <summary>
		/// 根据给出的页面内容找出表单,将表单的项目填到postDataList
		/// </summary>
		/// <param name="html">页面内容</param>
		/// <param name="nameOrID">表单ID或表单NAME</param>
		/// <param name="getFormPtn">如果该正则不为空,是取第一个匹配正则的组为html </param>
		/// <param name="sr">html处理函数</param>
		/// <returns></returns>
		public virtual bool UpdatePostDataByForm(string html, String nameOrID, string getFormPtn = null, MILELIA.TypeContainer.StringReplacer sr = null)
		{
			String action=null;
			// Same as the overload below with the form's action discarded.
			return UpdatePostDataByForm(html,out action, nameOrID,getFormPtn, sr);
		}

		/// <summary>
		/// 根据给出的页面内容找出表单,将表单的项目填到postDataList
		/// </summary>
		/// <param name="html">页面内容</param>
		/// <param name="action">action</param>
		/// <param name="nameOrID">表单ID或表单NAME</param>
		/// <param name="getFormPtn">如果该正则不为空,是取第一个匹配正则的组为html </param>
		/// <param name="sr">html处理函数</param>
		/// <returns></returns>
		public virtual bool UpdatePostDataByForm(string html,out string action, String nameOrID,string getFormPtn=null, MILELIA.TypeContainer.StringReplacer sr = null)
		{
			// postDataList is cleared first, so on every false return it is left empty and action
			// is "".
			action = "";
			ClearPostData();
			if (getFormPtn == null)
			{
				// Matches the first form whose name or id equals nameOrID, with or without quotes,
				// up to the first </form>; nameOrID is inserted unescaped, so regex characters in
				// it act as pattern syntax.
				getFormPtn = "<form[^>]*?(?:name|id)=(?:'|\")?" + nameOrID + "(?:'|\")?[\\S\\s]*?</form>";
			}
			var ma = Regex.Match(html, getFormPtn, RegexOptions.IgnoreCase);
			if (!ma.Success) return false;
			// Whether the default or a custom getFormPtn is used, the whole match becomes the
			// HTML, not a capture group.
			html = ma.Value.Trim();
			// &nbsp; and <br> are removed and <input> tags are closed so the form can load as XML.
			// For example, <input name="a"> becomes <input name="a"/>, and tags already ending in
			// "/>" are left unchanged.
			html = html.Replace("&nbsp;", "");
			html = Regex.Replace(html, "<br>", "", RegexOptions.IgnoreCase);
			html = Regex.Replace(html, "(?<val><input[^>]*)>", m1 =>
			{
				if (m1.Value.EndsWith("/>")) return m1.Value;
				return m1.Groups["val"].Value + "/>";
			});
			// sr runs on the cleaned markup just before parsing, so it can repair what the XML
			// parser would reject.
			if (sr != null) html = sr(html);
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.LoadXml(html);
			}
			catch
			{
				return false;
			}
			// GetAttribute returns "" when the form has no action attribute.
			action = doc.DocumentElement.GetAttribute("action");
			var inputs = doc.DocumentElement.GetElementsByTagName("input");
			foreach (XmlNode item in inputs)
			{
				if (item.Attributes["name"] == null) continue;
				// Every named input is added whatever its type, including unchecked checkboxes and
				// buttons; a missing value gives "" and a later duplicate name overwrites an
				// earlier one.
				AddPostData(item.Attributes["name"].Value, item.Attributes["value"] == null ? "" : item.Attributes["value"].Value);
			}

			inputs = doc.DocumentElement.GetElementsByTagName("select");
			foreach (XmlNode item in inputs)
			{
				if (item.Attributes["name"] == null) continue;
				var ok = false;
				// Only options that are direct children are found, so options inside an optgroup
				// are not seen.
				var options = item.SelectNodes("option");
				foreach (XmlNode child in options)
				{
					// The first option carrying a selected attribute wins whatever that
					// attribute's value; without one the first option is used, and a select with
					// no options is sent as "".
					if (child.Attributes["selected"] != null)
					{
						ok = true;
						AddPostData(item.Attributes["name"].Value, child.Attributes["value"] == null ? "" : child.Attributes["value"].Value);
						break;
					}
				}

				if (!ok)
				{
					if (options.Count > 0)
					{
						AddPostData(item.Attributes["name"].Value, options[0].Attributes["value"] == null ? "" : options[0].Attributes["value"].Value);
					}
					else
					{
						AddPostData(item.Attributes["name"].Value, "");
					}

				}
			}

			inputs = doc.DocumentElement.GetElementsByTagName("textarea");
			foreach (XmlNode item in inputs)
			{
				if (item.Attributes["name"] == null) continue;
				// The textarea's text content becomes its value.
				AddPostData(item.Attributes["name"].Value, item.InnerText);
			}
			return true;
		}
	}

	[Serializable]
	public class FFHttpClient : HttpClient
	{
		/// <summary>
		/// Static handler shared by all instances. It sets a browser user agent, asks for gzip or
		/// deflate, which GetBuffer decompresses, and forces a keep-alive Connection header through
		/// SetHeaderValue.
		/// </summary>
		static HttpClient.BeforeRequestHandle XJ_DefaultSetting=new BeforeRequestHandle((HttpWebRequest request, String url, String referer) =>
		{
			request.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; zh-CN; rv:1.9.2.27) Gecko/20120216 Firefox/3.6.27";
			request.Accept = "*/*";
			request.Headers[HttpRequestHeader.AcceptLanguage] = "zh-cn";
			request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip,deflate";
			SetHeaderValue(request.Headers, "Connection", "keep-alive");
			request.KeepAlive = true;
		});
		public FFHttpClient() : base(false, true)
		{
			// Attached once per instance, alongside AllowAutoRedirect true and GetExceptionHtml
			// false from the base constructor.
			this.BeforeRequest += XJ_DefaultSetting;
		}
	}



	[Serializable]
	public class IPhoneHttpClient : HttpClient
	{
		/// <summary>
		/// Same headers as FFHttpClient's handler, but with a mobile browser user agent.
		/// </summary>
		static HttpClient.BeforeRequestHandle XJ_DefaultSetting = new BeforeRequestHandle((HttpWebRequest request, String url, String referer) =>
		{
			request.UserAgent = "Mozilla/5.0 (iPhone; U; CPU like Mac OS X; en) AppleWebKit/420+ (KHTML, like Gecko) Version/3.0 Mobile/1A543a Safari/419.3";
			request.Accept = "*/*";
			request.Headers[HttpRequestHeader.AcceptLanguage] = "zh-cn";
			request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip,deflate";
			SetHeaderValue(request.Headers, "Connection", "keep-alive");
			request.KeepAlive = true;
		});
		public IPhoneHttpClient() : base(false, true)
		{
			this.BeforeRequest += XJ_DefaultSetting;
		}
	}
	public class IPHelper
	{
		/// <summary>
		/// One static client serves every call, so all calls share its cookies, Headers and
		/// LastError.
		/// </summary>
		static MILELIA.Net.IEHttpClient hc = new MILELIA.Net.IEHttpClient();
		/// <summary>
		/// The look-up addresses; a caller may point them at another server.
		/// </summary>
		public static string PosByIPUrl = "http://www.ip138.com/ips138.asp?ip=";
		public static string LocalIPUrl = "http://city.ip138.com/ip2city.asp";
		public static string GetPosByIP(string ip)
		{
			// Returns "" on every failure. It takes the first <ul class="ul1"> block, then the
			// first <li> whose text splits on the full-width colon into exactly two parts with a
			// non-empty second, e.g. "label：place" gives "place".
			if (string.IsNullOrEmpty(ip)) return "";
			var url = PosByIPUrl + ip;
			var html = hc.Get(url);
			if (html == null) return "";
			var ptn = "<ul\\sclass=\"ul1\">[\\s\\S]*?</ul>";
			var match = System.Text.RegularExpressions.Regex.Match(html, ptn);
			if (!match.Success) return "";
			ptn = "<li>(?<val>[^<]*)</li>";
			var matches = System.Text.RegularExpressions.Regex.Matches(match.Value, ptn);
			foreach (System.Text.RegularExpressions.Match m in matches)
			{
				var arr = m.Groups["val"].Value.Split('：');
				if (arr.Length == 2 && arr[1].Trim() != "")
				{
					return arr[1].Trim();
				}
			}
			return "";
		}

		/// <summary>
		/// Returns "" when no address could be found.
		/// </summary>
		public string GetLocalPos()
		{
			var ip = GetLocalIP();
			if (ip != null)
			{
				return GetPosByIP(ip);
			}
			return "";
		}

		public static string GetLocalIP()
		{
			var html =  hc.Get(LocalIPUrl);
			if (html != null)
			{
				var ptn = "\\[(?<ip>[^\\]]+)\\]";
				var match = System.Text.RegularExpressions.Regex.Match(html, ptn);
				if (match.Success)
				{
					return match.Groups["ip"].Value;
				}
			}
			return null;
		}
		public static string GetLocPos()
		{
			var ip = GetLocalIP();
			if (string.IsNullOrEmpty(ip)) return "";
			var pos = GetPosByIP(ip);
			// Gives "ip(pos)", or the ip alone when the lookup found nothing; without an ip the
			// result is "".
			if (!string.IsNullOrEmpty(pos)) return ip + "(" + pos + ")";
			else return ip;
		}
	}
	public class NetArgsHelper
	{
		/// <summary>
		/// Collects "[prefix key:value]" entries, e.g. with the default prefix
		/// "[xj_mode:a&amp;amp;b]" gives "mode" mapped to "a&amp;b". The first occurrence of a key
		/// is kept, and null is returned when nothing matches.
		/// </summary>
		public static Dictionary<string, string> GetNetArgs(string url, string startWidth = "xj_")
		{
			var hc = new MILELIA.Net.IEHttpClient();
			// GetNotNull keeps retrying until it gets a page, so this call blocks until the fetch
			// succeeds.
			var html = hc.GetNotNull(url);
			if (html == null) return null;
			// startWidth is inserted unescaped, so regex characters in it act as pattern syntax.
			var ptn = "\\[" + startWidth + "(?<key>[^:]+):(?<val>[^\\]]*)\\]";
			var ms = Regex.Matches(html, ptn);
			if (ms.Count == 0) return null;
			var dic = new Dictionary<string, string>();
			foreach (Match item in ms)
			{
				if (dic.ContainsKey(item.Groups["key"].Value)) continue;
				dic.Add(item.Groups["key"].Value, item.Groups["val"].Value.Replace("&amp;", "&"));
			}
			return dic;
		}
	}
	[Serializable]
	public class MyHttpClient1:HttpClient
	{
		/// <summary>
		/// Same headers and mobile user agent as IPhoneHttpClient's handler.
		/// </summary>
		static HttpClient.BeforeRequestHandle XJ_DefaultSetting = new BeforeRequestHandle((HttpWebRequest request, String url, String referer) =>
		{

			request.UserAgent = "Mozilla/5.0 (iPhone; U; CPU like Mac OS X; en) AppleWebKit/420+ (KHTML, like Gecko) Version/3.0 Mobile/1A543a Safari/419.3";
			request.Accept = "*/*";
			request.Headers[HttpRequestHeader.AcceptLanguage] = "zh-cn";
			request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip,deflate";
			SetHeaderValue(request.Headers, "Connection", "keep-alive");
			request.KeepAlive = true;
		});
		public MyHttpClient1() : base(false, true)
		{
			this.BeforeRequest += XJ_DefaultSetting;
		}
	}
	[Serializable]
	public class IEHttpClient : HttpClient
	{
		/// <summary>
		/// Sets an older desktop browser user agent and sends the Connection value as "Keep-Alive";
		/// the other headers match the other handlers.
		/// </summary>
		static HttpClient.BeforeRequestHandle XJ_DefaultSetting = new BeforeRequestHandle((HttpWebRequest request, String url, String referer) =>
		{
			request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
			request.Accept = "*/*";
			request.Headers[HttpRequestHeader.AcceptLanguage] = "zh-cn";
			request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip,deflate";
			SetHeaderValue(request.Headers, "Connection", "Keep-Alive");
			request.KeepAlive = true;
		});
		public IEHttpClient() : base(false, true)
		{
			this.BeforeRequest += XJ_DefaultSetting;
		}
	}
}
