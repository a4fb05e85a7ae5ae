/*
 * Checks HttpWeb and PropertyPath helpers that need no network: applying a pasted header block to
 * an HttpWebRequest, cookie lookups, JSON helpers, Unix-epoch timestamps, CookieContainer walks
 * and property paths over a parsed JObject. Each test builds its own inputs and asserts on return
 * values or request properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using HttpTools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpTools.Tests
{
    public class OfflineTests
    {
        [Fact]
        public void SetHttpHeadersPutsPastedLinesOnTheRequest()
        {
            var http = (HttpWebRequest)WebRequest.Create("http://shop.test/");
            var container = new CookieContainer();
            // The block mixes a request line, colon-prefixed pseudo-headers, lower-case names and
            // headers that HttpWebRequest rejects by name. The assertions show which of them are
            // applied.
            HttpWeb.SetHttpHeaders("GET / HTTP/1.1\r\n:authority: shop.test\r\n:method: GET\r\n" +
                "Host: shop.test\r\nConnection: keep-alive\r\nuser-agent: UA/1\r\n" +
                "Referer: http://shop.test/home\r\nAccept: text/html\r\nContent-Type: application/json\r\n" +
                "x-requested-with: XMLHttpRequest\r\nCookie: a=1\r\nContent-Length: 12\r\n" +
                "If-Modified-Since: Sat, 01 Jan 2000 00:00:00 GMT\r\n", http, container);

            Assert.Equal("UA/1", http.UserAgent);
            Assert.Equal("http://shop.test/home", http.Referer);
            Assert.Equal("text/html", http.Accept);
            Assert.Equal("application/json", http.ContentType);
            Assert.Equal("XMLHttpRequest", http.Headers["X-Requested-With"]);
            // Cookie and Connection are not copied into Headers. The pasted Content-Length of 12
            // leaves ContentLength at its unset value of -1.
            Assert.Null(http.Headers["Cookie"]);
            Assert.Null(http.Headers["Connection"]);
            Assert.Equal(-1, http.ContentLength);
            // The pasted date is ignored. IfModifiedSince ends up about seven days before now,
            // checked within a one-minute window.
            Assert.InRange(http.IfModifiedSince, DateTime.Now.AddDays(-7).AddMinutes(-1), DateTime.Now.AddDays(-7));
            Assert.Same(container, http.CookieContainer);
        }

        [Fact]
        public void ToCamelCaseKeepsOrDropsTheSeparator()
        {
            // With '-' as the separator, each part is capitalised and the dash is kept. Without
            // it, the dash is dropped and the first part stays lower case.
            Assert.Equal("Content-Type", HttpWeb.toCamelCase("content-type", '-'));
            Assert.Equal("contentType", HttpWeb.toCamelCase("content-type"));
        }

        [Fact]
        public void GetValueByCookieNameReadsThePastedCookieLine()
        {
            var headers = "Accept: */*\r\nCookie: a=1; b=x,y; a=3\r\n";
            // When a name appears twice, the last value wins. The comma is escaped as upper-case
            // %2C, and a missing name gives an empty string.
            Assert.Equal("3", HttpWeb.GetValueByCookieName("a", headers));
            Assert.Equal("x%2Cy", HttpWeb.GetValueByCookieName("b", headers));
            Assert.Equal("", HttpWeb.GetValueByCookieName("z", headers));
        }

        [Fact]
        public void JsonHelpersStripAndRoundTrip()
        {
            Assert.Equal("hi", HttpWeb.StripHT("<b>hi</b>"));
            // Numbers come back as int, so the boxed value equals 1. Both serialisers give compact
            // JSON.
            Assert.Equal(1, HttpWeb.deserilizeJson("{\"a\":1}")["a"]);
            var data = new Dictionary<string, object> { { "a", 1 } };
            Assert.Equal("{\"a\":1}", HttpWeb.serializerJson(data));
            Assert.Equal("{\"a\":1}", HttpWeb.deserilizeString(data));
        }

        [Fact]
        public void TimestampsCountFromTheUnixEpochInTheirUnits()
        {
            var ticks = (DateTime.UtcNow - new DateTime(1970, 1, 1)).Ticks;
            // Ticks count 100 ns, so ticks / 10000000 is seconds and ticks / 10000 is
            // milliseconds. Each check allows two seconds either way: ±2000 for the 13-digit form
            // and ±20000000 ticks for get_timestamp3.
            Assert.InRange(long.Parse(HttpWeb.get_timestamp()), ticks / 10000000 - 2, ticks / 10000000 + 2);
            Assert.InRange(long.Parse(HttpWeb.get_timestamp2()), ticks / 10000000 - 2, ticks / 10000000 + 2);
            Assert.InRange(long.Parse(HttpWeb.get_timestamp2(10)), ticks / 10000000 - 2, ticks / 10000000 + 2);
            Assert.InRange(long.Parse(HttpWeb.get_timestamp2(13)), ticks / 10000 - 2000, ticks / 10000 + 2000);
            Assert.InRange(long.Parse(HttpWeb.get_timestamp3()), ticks - 20000000, ticks + 20000000);
        }

        [Fact]
        public void CookieContainerHelpersWalkEveryDomain()
        {
            var container = new CookieContainer();
            container.Add(new Cookie("Sid", "s1", "/", "shop.test"));
            container.Add(new Cookie("cart", "12", "/", "other.test"));

            // Cookies from both domains are returned. The ordinal sort puts upper-case S before c,
            // giving the expected order.
            Assert.Equal(new[] { "Sid", "cart" }, HttpWeb.GetAllCookies(container).Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal("s1", HttpWeb.GetValueByCookieName("sid", container));
            Assert.Equal("s1", HttpWeb.GetValueByCookieName("Sid", container));
            Assert.Equal("", HttpWeb.GetValueByCookieName("none", container));
            // InitCookie gives a container holding both cookies, each with the same fixed domain.
            var copy = HttpWeb.GetAllCookies(HttpWeb.InitCookie(container));
            Assert.Equal(2, copy.Count);
            Assert.All(copy, c => Assert.Equal(".qq.com", c.Domain));
        }

        [Fact]
        public void PropertyPathListsResolvesSortsAndCompares()
        {
            var obj = JObject.Parse("{\"a\":1,\"b\":{\"c\":2},\"d\":[3]}");
            var paths = PropertyPath.GetPropertyPaths(obj);
            // Only leaf paths of nested objects are listed, joined by dots, and the array under d
            // is left out.
            Assert.Equal(new[] { "a", "b.c" }, paths.Select(p => p.ToString()));
            Assert.Equal(2, (int)paths[1].GetValue(obj));
            Assert.Null(new PropertyPath(new PropertyPath("a"), "x").GetValue(obj));

            // Sort does not order alphabetically: the two-segment b.c comes before a.
            paths.Sort();
            Assert.Equal(new[] { "b.c", "a" }, paths.Select(p => p.ToString()));
            // Equality and hash codes come from the segments, so a separately built b.c matches,
            // while c alone does not.
            var twin = new PropertyPath(new PropertyPath("b"), "c");
            Assert.Equal(twin, paths[0]);
            Assert.Equal(twin.GetHashCode(), paths[0].GetHashCode());
            Assert.NotEqual(new PropertyPath("c"), paths[0]);
        }
    }
}
