/*
 * Extends CookieContainer with string-based cookie handling for an HTTP client. Raw "name=value;
 * ..." strings come in through AddCookies or ParseCookies. Set-Cookie header text comes in through
 * AddResponseCookies, which updates a matching stored cookie in place or else adds a new one.
 * Every lookup, export and copy method starts from GetAllCookies, which reads the base container's
 * private tables by reflection. Clone, GetRequestCookies and MergeCookies pass each cookie through
 * CloneCookie, so the containers they fill share no Cookie instance with their source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using MILELIA.TypeContainer;
namespace MILELIA.Net
{
    [Serializable]
    public class HttpClientCookie:CookieContainer
    {
        /// <summary>
        /// Capacity keeps the base default, so the per-domain limit set here has to stay within it.
        /// </summary>
        public HttpClientCookie()
            : base()
        {
            //每个域名默认的容量
            this.PerDomainCapacity = 100;
        }

        /// <summary>
        /// 手动添加cookie
        /// </summary>
        /// <param name="cookies"></param>
        /// <param name="domain"></param>
        public void AddCookies(string cookies, string domain,List<string> expKeyList=null)
        {
            // Null or empty input adds nothing.
            if (string.IsNullOrEmpty(cookies))
                return;
            string ck = cookies.Trim();
            // Trimming a trailing ';' first keeps "a=1;b=2;" from producing an empty third item.
            string[] ckeys = ck.TrimEnd(';').Split(';');
            foreach (string kv in ckeys)
            {
                // Splitting on the first '=' only keeps the rest of the value whole. A piece with
                // no '=' becomes a cookie with an empty value.
                string[] kvs = kv.Split(new char[] { '=' }, 2);
                string value = kvs.Length > 1 ? kvs[1].Trim() : "";
                // UrlEncode encodes the whole value, not just the comma. For example "1,2" is
                // stored as "1%2c2", and a space would become '+'.
                if(value.Contains(","))
                    value = HttpUtility.UrlEncode(value);
                // The domain has to be non-empty, because Add(Cookie) has no Uri to take a host
                // from.
                Cookie cookie = new Cookie(kvs[0].Trim(), value)
                {
                    Domain = domain
                };
                // Names listed in expKeyList are left out, matched by trimmed name with a
                // case-sensitive comparison.
                if (expKeyList != null && expKeyList.Contains(kvs[0].Trim()))
                {
                    continue;
                }
                Add(cookie);
            }
        }

        /// <summary>
        /// 获取所有cookie
        /// </summary>
        /// <returns></returns>
        public List<Cookie> GetAllCookies()
        {
            List<Cookie> lstCookies = new List<Cookie>();

            // m_domainTable is the base container's private Hashtable keyed by domain. Each value
            // holds that domain's cookies grouped by path.
            Hashtable table = (Hashtable)typeof(CookieContainer).InvokeMember("m_domainTable", System.Reflection.BindingFlags.NonPublic |
                 System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.Instance, null, this, new object[] { });

            foreach (var pathList in table.Values)
            {
                // m_list is the per-domain SortedList that maps a path to the CookieCollection for
                // that path.
                var lstCookieCol = (System.Collections.SortedList)pathList.GetType().InvokeMember("m_list", System.Reflection.BindingFlags.NonPublic
                 | System.Reflection.BindingFlags.GetField
                 | System.Reflection.BindingFlags.Instance, null, pathList, new object[] { });
                // The list holds the stored Cookie objects themselves. AddResponseCookies relies
                // on this when it edits a cookie returned by GetSameCookie.
                foreach (CookieCollection colCookies in lstCookieCol.Values)
                    foreach (Cookie c in colCookies)
                        lstCookies.Add(c);
            }
            return lstCookies;
        }

        public string GetStringCookies()
        {
            StringBuilder sb = new StringBuilder();
            List<Cookie> cs = GetAllCookies();
            foreach (Cookie c in cs)
            {
                // For example, cookies a=1 and b=2 build "a=1; b=2; ". The two trims below then
                // give "a=1; b=2", and an empty container gives "".
                sb.AppendFormat("{0}={1}; ", c.Name, c.Value);
            }
            string ck = sb.ToString();//去掉最后一个;号
            return ck.TrimEnd().TrimEnd(new char[] { ';' });
        }

        /// <summary>
        /// 获取指定名称cookie的值，
        /// </summary>
        /// <param name="name">cookie名称</param>
        /// <returns>指定cookie的值</returns>
        public string GetCookies(string name)
        {
            // Matches by name alone across every domain and path. The first cookie in enumeration
            // order wins, and an absent name returns "".
            List<Cookie> cs = GetAllCookies();
            foreach (Cookie c in cs)
            {
                if (c.Name == name)
                {
                    return c.Value;
                }
            }
            return "";
        }
        public bool Contains(string name)
        {
            List<Cookie> cs = GetAllCookies();
            foreach (Cookie c in cs)
            {
                if (c.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        public CookieContainer GetRequestCookies()
        {
            // The copy keeps this container's limits, so no cookie is evicted from it.
            CookieContainer cookies = new CookieContainer(Capacity, PerDomainCapacity, MaxCookieSize);
            List<Cookie> cs = GetAllCookies();
            foreach (Cookie c in cs)
            {
                cookies.Add(CloneCookie(c));
            }
            return cookies;
        }

        public Cookie GetSameCookie(Cookie c)
        {
            List<Cookie> cs = GetAllCookies();
            foreach (Cookie c1 in cs)
            {
                // All three fields must match exactly as strings, so a domain stored as
                // ".example.com" does not match "example.com".
                if (c1.Name == c.Name && c1.Domain == c.Domain && c1.Path == c.Path)
                {
                    return c1;
                }
            }
            return null;
        }

        /// <summary>
        /// 返回cookie
        /// </summary>
        /// <param name="cookies"></param>
        /// <param name="u"></param>
        /// <param name="defaultPath"></param>
        /// <param name="serverTime"></param>
        public void AddResponseCookies(string cookies, Uri u, string defaultPath,DateTime serverTime)
        {
            if (string.IsNullOrEmpty(cookies))
                return;
            const string placeholder = "#vvv#";
            //先把Cookie中的日期逗号替换掉
            string pattern = @"expires\s*=\s*(Mon|Tue|Wed|Thu|Fri|Sat|Sun),";
            // The comma after a weekday in an expires date would otherwise be taken as a cookie
            // separator. For "a=1; expires=Mon, …, b=2", the placeholder swap leaves only the
            // comma before "b=2", so the split below yields two cookie strings.
            MatchCollection ms = Regex.Matches(cookies, pattern, RegexOptions.IgnoreCase);
            foreach (Match m in ms)
            {
                cookies = cookies.Replace(m.Value, m.Value.Replace(",", placeholder));
            }
            string[] srcs = cookies.Split(',');
            foreach (string cks in srcs)
            {
                bool hasExpires = false;
                string[] ckss = cks.Split(';');
                if (ckss.Length > 0)
                {
                    string[] kv = ckss[0].Split(new char[] { '=' }, 2);
                    // A string without '=' in its first part, such as the empty string after a
                    // trailing comma, is skipped entirely.
                    if (kv.Length == 2)
                    {
                        Cookie ck = new Cookie(kv[0].Trim(), kv[1].Trim());
                        for (int i = 1; i < ckss.Length; i++)
                        {
                            kv = ckss[i].Split(new char[] { '=' }, 2);
                            if (kv.Length == 2)
                            {
                                string ckey = kv[0].ToLower().Trim();
                                if (ckey == "domain")
                                {
                                    string domain = kv[1].Trim();
                                    // Domains starting with '.' or "www" are kept as given. Other
                                    // domains get a leading '.' when fewer than two labels come
                                    // before the first listed suffix.
                                    if (!domain.StartsWith(".") && !domain.StartsWith("www"))
                                    {
                                        //需要判断是不是后缀为以com|net|org|gov|edu,其他后缀也是.开头的
                                        //可以用程序判断一个字符串是不是域名但是太繁琐，这里简单处理，用.分割
                                        //之后如果是两段式域名，那么分割出来的肯定是两个，
                                        //如果是www开头的也仅仅是两个，
                                        //而合法的二级域名应该是.开头的，分割出来有3个，
                                        //前面第一个是空的
                                        string[] tmp = domain.Split(new char[] { '.' });
                                        // For example, "example.com" counts one label before "com"
                                        // and becomes ".example.com". "sub.example.com" counts two
                                        // labels and is kept as is.
                                        int child = 0;
                                        for (int n = 0; n < tmp.Length; n++)
                                        {
                                            if (tmp[n].ToLower() == "com" ||
                                                tmp[n].ToLower() == "net" ||
                                                tmp[n].ToLower() == "org" ||
                                                tmp[n].ToLower() == "gov" ||
                                                tmp[n].ToLower() == "edu" ||
                                                tmp[n].ToLower() == "cc")
                                            {
                                                break;
                                            }
                                            child++;
                                        }
                                        if (child < 2)
                                            domain = "." + domain;
                                    }
                                    ck.Domain = domain;
                                }
                                else if (ckey == "path")
                                {
                                    ck.Path = kv[1].Trim();
                                }
                                else if (ckey == "expires")
                                {
                                    try
                                    {
                                        // The placeholder is turned back into a comma before
                                        // parsing. A failed parse leaves hasExpires false, so an
                                        // existing cookie keeps its expiry.
                                        ck.Expires = DateTime.Parse(kv[1].Trim().Replace(placeholder, ","));
                                        hasExpires = true;
                                    }
                                    catch
                                    {
                                        //某些奇葩的cookie时间格式无法解析，造成程序崩溃退出
                                    }
                                }
                            }
                        }
                        // Defaults come from the response URI and the caller's path, which
                        // GetSameCookie needs to match a cookie that was stored with those values.
                        if (String.IsNullOrEmpty(ck.Domain))
                            ck.Domain = u.Host;
                        if (string.IsNullOrEmpty(ck.Path))
                            ck.Path = defaultPath;
                        //如果cookie域名已存在，那么更新;如果不存在直接添加
                        Cookie orgCookie = GetSameCookie(ck);
                        // An existing cookie has its value replaced, and its expiry too when one is
                        // sent, so a past date deletes it; its other fields are kept.
                        if (orgCookie == null)
                            Add(u, ck);
                        else
                        {
                            orgCookie.Value = ck.Value;
                            if (hasExpires) orgCookie.Expires = ck.Expires;
                        }
                    }
                }
            }

        }

        public static HttpClientCookie ParseCookies(string cookies, string domain, List<string> expKeyList = null)
        {
            HttpClientCookie hcc = new HttpClientCookie();
            if (string.IsNullOrEmpty(cookies))
                return hcc;
            string[] ckeys = cookies.Split(';');
            foreach (string kv in ckeys)
            {
                // Splits on the first '=' only, as AddCookies does, so "a=b=c" keeps "b=c".
                string[] kvs = kv.Split(new char[] { '=' }, 2);
                // Empty names, such as the one after a trailing ';', are skipped before a Cookie
                // is built.
                if (string.IsNullOrEmpty(kvs[0].Trim()))
                    continue;
                string value = kvs.Length > 1 ? kvs[1].Trim() : "";
                // Commas are URL-encoded, as in AddCookies, since the base container rejects them.
                if (value.Contains(","))
                    value = HttpUtility.UrlEncode(value);
                Cookie cookie = new Cookie(kvs[0].Trim(), value);
                // The domain must be non-empty for hcc.Add to accept the cookie.
                cookie.Domain = domain;
                if (expKeyList != null && expKeyList.Contains(kvs[0].Trim()))
                {
                    continue;
                }
                hcc.Add(cookie);
            }
            return hcc;
        }
        public HttpClientCookie Clone()
        {
            // The copy starts with default container limits, not this container's limits as in
            // GetRequestCookies.
            HttpClientCookie hcc = new HttpClientCookie();
            foreach (Cookie c in GetAllCookies())
            {
                hcc.Add(CloneCookie(c));
            }
            return hcc;
        }
        /// <summary>
        /// Copies each settable field so that later edits to the copy leave the stored cookie
        /// untouched.
        /// </summary>
        public Cookie CloneCookie(Cookie c)
        {
            var clone = new Cookie()
            {
                Comment = c.Comment,
                CommentUri = c.CommentUri,
                Discard = c.Discard,
                Domain = c.Domain,
                Expired = c.Expired,
                Expires = c.Expires,
                HttpOnly = c.HttpOnly,
                Name = c.Name,
                Path = c.Path,
                Secure = c.Secure,
                Value = c.Value,
                Version = c.Version
            };
            // Setting Port at all, even to "", pins the copy to the port of the URI that Add
            // makes up, so it is copied only when the cookie has one.
            if (!string.IsNullOrEmpty(c.Port)) clone.Port = c.Port;
            return clone;
        }
        public void MergeCookies(HttpClientCookie newCookies)
        {
            // A cookie is copied only when GetCookies finds no non-empty value under its name in
            // any domain, so existing names keep their values. A stored cookie whose value is
            // empty counts as missing.
            List<Cookie> newlist = newCookies.GetAllCookies();
            foreach (Cookie c in newlist)
            {
                if (string.IsNullOrEmpty(GetCookies(c.Name)))
                {
                    Add(CloneCookie(c));
                }
            }
        }

    }
    
}
