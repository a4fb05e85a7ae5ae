/*
 * Runs the Web and HttpWeb request helpers against the EchoServer from stubs, which
 * EchoServerFixture starts once for the whole test class. Each test checks what reached the server
 * by parsing the server's JSON echo of method, path, headers and body. The fixture also points
 * HttpWeb.proxyObject at the server, so URLs naming shop.test hosts are answered there too,
 * because the echo server accepts proxied requests. The proxy and the raised connection limit are
 * process-wide static settings that stay in force until Dispose clears the proxy and stops the
 * listener.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HttpTools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpTools.Tests
{
    /// <summary>Starts the stand-in web server of stubs/ on a free loopback port.</summary>
    public sealed class EchoServerFixture : IDisposable
    {
        public readonly string Root;
        readonly HttpListener listener;

        public EchoServerFixture()
        {
            // downloadImage(url, cookie) leaves its response open; under Mono the default of two
            // connections per host would then stall later requests.
            ServicePointManager.DefaultConnectionLimit = 64;
            var port = FreePort();
            listener = EchoServer.Program.Start(port);
            Root = "http://127.0.0.1:" + port;
            // The shop.test URLs in the UseCookieRequest and UseCookieResponse tests are answered
            // with echoes only while this proxy is set.
            HttpWeb.proxyObject = new WebProxy(Root + "/");
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose an unused loopback port. The probe is stopped
            // at once, so the number can go to HttpListener, or serve as a port where nothing
            // listens.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            HttpWeb.proxyObject = null;
            listener.Stop();
        }
    }

    public class NetworkTests : IClassFixture<EchoServerFixture>
    {
        readonly string root;

        public NetworkTests(EchoServerFixture server)
        {
            root = server.Root;
        }

        [Fact]
        public void WebGetHelpersSendCookieRefererAndTokens()
        {
            // With a null second argument, Web.get still sends a Referer, a fixed AccessToken and
            // a Windows browser User-Agent, and the cookie string arrives unchanged as the Cookie
            // header.
            var echo = JObject.Parse(Web.get(root + "/get", null, "sid=1"));
            Assert.Equal("sid=1", (string)echo["headers"]["Cookie"]);
            Assert.Equal("YOUR_ACCESS_TOKEN", (string)echo["headers"]["AccessToken"]);
            Assert.NotNull(echo["headers"]["Referer"]);
            Assert.StartsWith("Mozilla/5.0 (Windows", (string)echo["headers"]["User-Agent"]);

            echo = JObject.Parse(Web.getWithRefer(root + "/refer", "http://shop.test/from", "sid=2"));
            Assert.Equal("http://shop.test/from", (string)echo["headers"]["Referer"]);
            Assert.Equal("sid=2", (string)echo["headers"]["Cookie"]);

            echo = JObject.Parse(Web.getwithtry(root + "/transit", null, "sid=3", "T-9"));
            Assert.Equal("T-9", (string)echo["headers"]["Transit-Id"]);

            // With gzip=1 the server compresses its reply, so parsing the result shows that
            // getwithtry2 returns the decompressed text.
            echo = JObject.Parse(Web.getwithtry2(root + "/packed?gzip=1", null, "sid=4"));
            Assert.Equal("/packed?gzip=1", (string)echo["path"]);
            Assert.Equal("sid=4", (string)echo["headers"]["Cookie"]);

            // An empty URL and a port with no listener both give an empty string rather than an
            // exception.
            Assert.Equal("", Web.getwithtry2("", null, null));
            Assert.Equal("", Web.get("http://127.0.0.1:" + EchoServerFixture.FreePort() + "/", null, null));
        }

        [Fact]
        public void WebPostAndDownLoadZipSendTheFormBody()
        {
            // The é shows that the form body reaches the server intact after the server decodes it
            // as UTF-8.
            var echo = JObject.Parse(Web.post(root + "/form", null, "sid=5", "a=1&b=é"));
            Assert.Equal("POST", (string)echo["method"]);
            Assert.Equal("a=1&b=é", (string)echo["body"]);
            Assert.Equal("application/x-www-form-urlencoded", (string)echo["headers"]["Content-Type"]);

            var file = Path.GetTempFileName();
            Assert.True(Web.downLoadZip(file, root + "/zip", "n=1", null));
            Assert.Equal("n=1", (string)JObject.Parse(File.ReadAllText(file))["body"]);
            File.Delete(file);
        }

        [Fact]
        public void Get302URlGivesTheLocationOfA301Or302Only()
        {
            // The status and Location come from the query string. A plain 200 reply gives back the
            // requested URL itself.
            Assert.Equal("http://shop.test/new", Web.get302URl(root + "/old?status=301&location=http://shop.test/new"));
            Assert.Equal("http://shop.test/found", Web.get302URl(root + "/old?status=302&location=http://shop.test/found"));
            Assert.Equal(root + "/same", Web.get302URl(root + "/same"));
        }

        [Fact]
        public void DownloadImageDecodesOrGivesNull()
        {
            // The server sends a PNG, but the returned stream holds a JPEG of the same size.
            // ToArray leaves the stream's position at 0, so BinaryReader reads its first two
            // bytes, the JPEG start marker.
            using (var jpeg = Web.downloadImage(root + "/image?w=40&h=30"))
            using (var image = Image.FromStream(new MemoryStream(jpeg.ToArray())))
            {
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new BinaryReader(jpeg).ReadBytes(2));
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                Assert.Equal(new Size(40, 30), image.Size);
            }
            using (var image = Web.downloadImage(root + "/image?w=20&h=10", "sid=6"))
                Assert.Equal(new Size(20, 10), image.Size);
            // The JSON echo can't be decoded as an image, so the result is null.
            Assert.Null(Web.downloadImage(root + "/text"));
            // Through a host allowing one connection, the second download waits for the first
            // to release it.
            var single = root.Replace("127.0.0.1", "localhost");
            ServicePointManager.FindServicePoint(new Uri(single)).ConnectionLimit = 1;
            Assert.NotNull(Web.downloadImage(single + "/image?w=4&h=3"));
            Assert.NotNull(Web.downloadImage(single + "/image?w=4&h=3"));
            Assert.Null(Web.downloadImage(root + "/text", null));
        }

        [Fact]
        public void UseCookieRequestSendsPastedHeadersAndKeepsServerCookies()
        {
            var cookies = new CookieContainer();
            var http = (HttpWebRequest)WebRequest.Create("http://shop.test:8081/orders");
            // The Cookie line ends in a semicolon. The comma inside b's value reaches the server
            // escaped as lower-case %2c, while a=1 passes through as is.
            HttpWeb.UseCookieRequest(http, cookies, "User-Agent: UA/2\r\nX-Shop: 7\r\nCookie: a=1; b=x,y;\r\n");
            var echo = JObject.Parse(HttpWeb.getResponseText(http, Encoding.UTF8).Item1);
            Assert.Equal("UA/2", (string)echo["headers"]["User-Agent"]);
            Assert.Equal("7", (string)echo["headers"]["X-Shop"]);
            Assert.Contains("a=1", (string)echo["headers"]["Cookie"]);
            Assert.Contains("b=x%2cy", (string)echo["headers"]["Cookie"]);
            // The served cookie set by the echo server's reply ends up in the container that was
            // passed in.
            Assert.Contains(HttpWeb.GetAllCookies(cookies), c => c.Name == "served");

            var failing = (HttpWebRequest)WebRequest.Create("http://shop.test/missing?status=500");
            HttpWeb.UseCookieRequest(failing, new CookieContainer(), "Accept: */*\r\n");
            // A 500 reply is turned into this fixed text instead of an exception.
            Assert.Equal("{code:\"Error\"}", HttpWeb.getResponseText(failing, Encoding.UTF8).Item1);
        }

        [Fact]
        public void UseCookieResponsePostsTheBodyAndReadsTheReply()
        {
            Func<string, HttpWebResponse> send = payload => HttpWeb.UseCookieResponse(
                (HttpWebRequest)WebRequest.Create("http://shop.test:8081/cart"), new CookieContainer(),
                "Content-Type: application/json\r\nCookie: a=1; b=2;\r\n", payload);

            // Non-ASCII text in the payload survives the round trip, and the pasted Cookie line
            // arrives without its trailing semicolon. The three calls read the same kind of reply
            // as a JObject, a dictionary and raw text.
            var echo = HttpWeb.deserilizeJObject(send("{\"item\":\"café €\"}"));
            Assert.Equal("{\"item\":\"café €\"}", (string)echo["body"]);
            Assert.Equal("a=1; b=2", (string)echo["headers"]["Cookie"]);
            Assert.Equal("x=é", HttpWeb.deserilizeJson(send("x=é"))["body"]);
            Assert.Contains("\"body\":\"ü\"", HttpWeb.getResponseText(send("ü")));
        }
    }
}
