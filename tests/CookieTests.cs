/*
 * Drives the HttpClientCookie jar through string parsing, look-ups, copying, merging and
 * Set-Cookie handling, and checks what it hands out as a CookieContainer. The first fact builds
 * jars from request-style name=value strings; the second feeds response headers for one request
 * URI and follows a single cookie through update and expiry.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MILELIA.Net;
using Xunit;

public class CookieTests
{
    [Fact]
    public void JarAddsListsClonesAndMerges()
    {
        var jar = new HttpClientCookie();
        jar.AddCookies("a=1; b=x,y; c=3; d=e=f;", "a.com", new List<string> { "c" });
        // Values split at the first '=', commas become %2c, and the trailing empty part and the
        // excluded name c are dropped.
        Assert.Equal("a=1; b=x%2cy; d=e=f", jar.GetStringCookies());
        Assert.Equal("1", jar.GetCookies("a"));
        Assert.Equal("", jar.GetCookies("c"));
        Assert.True(jar.Contains("d"));
        Assert.False(jar.Contains("c"));
        Assert.Equal("1", jar.GetSameCookie(new Cookie("a", "", "/", "a.com")).Value);
        // Matching compares the domain exactly, so .a.com does not find the cookie stored under
        // a.com.
        Assert.Null(jar.GetSameCookie(new Cookie("a", "", "/", ".a.com")));
        Assert.Equal("a=1; b=x%2cy; d=e=f", jar.GetRequestCookies().GetCookieHeader(new Uri("http://a.com:8080/")));
        var copy = jar.Clone();
        jar.AddCookies("a=2", "a.com");
        Assert.Equal("1", copy.GetCookies("a"));
        var parsed = HttpClientCookie.ParseCookies("a=9; e=b=c; g=x,y; f;", "b.com", new List<string> { "f" });
        Assert.Equal("a=9; e=b=c; g=x%2cy", parsed.GetStringCookies());
        // The merge keeps a name already in the jar even when the new cookie has another domain,
        // so a stays 1 and the b.com header lacks a=9.
        copy.MergeCookies(parsed);
        Assert.Equal("1", copy.GetCookies("a"));
        Assert.Equal("e=b=c; g=x%2cy", copy.GetRequestCookies().GetCookieHeader(new Uri("https://b.com/")));
        var many = new HttpClientCookie();
        for (var i = 0; i < 25; i++) many.AddCookies("k" + i + "=" + i, "a.com");
        // 25 cookies on one domain, more than the CookieContainer default per-domain limit of 20,
        // must all come through.
        Assert.Equal(25, many.GetRequestCookies().GetCookies(new Uri("http://a.com/")).Count);
    }

    [Fact]
    public void ResponseCookiesFollowDomainPathAndExpiresRules()
    {
        var jar = new HttpClientCookie();
        var u = new Uri("http://x.a.com/y/z");
        // The comma inside the expires date does not split cookies; bad has no '=' and is dropped,
        // leaving three.
        jar.AddResponseCookies("sid=1; domain=a.com; path=/; expires=Wed, 02 Jan 2030 12:00:00 GMT, t=2; Domain=x.a.com, u=3, bad", u, "/y", DateTime.Now);
        var sid = jar.GetSameCookie(new Cookie("sid", "", "/", ".a.com"));
        Assert.Equal(new DateTime(2030, 1, 2, 12, 0, 0), sid.Expires.ToUniversalTime());
        Assert.Equal("2", jar.GetSameCookie(new Cookie("t", "", "/y", "x.a.com")).Value);
        Assert.Equal("3", jar.GetSameCookie(new Cookie("u", "", "/y", "x.a.com")).Value);
        Assert.Equal(3, jar.Count);
        jar.AddResponseCookies("sid=9; domain=.a.com; path=/", u, "/", DateTime.Now);
        // sid still refers to the first cookie, so the update changed it in place instead of
        // adding a fourth.
        Assert.Equal("9", sid.Value);
        Assert.Equal(3, jar.Count);
        Assert.Contains("sid=9", jar.GetRequestCookies().GetCookieHeader(u));
        // An empty value with a past expiry keeps sid out of the request header.
        jar.AddResponseCookies("sid=; domain=.a.com; path=/; expires=Thu, 01 Jan 1970 00:00:00 GMT", u, "/", DateTime.Now);
        Assert.DoesNotContain("sid", jar.GetRequestCookies().GetCookieHeader(u));
    }
}
