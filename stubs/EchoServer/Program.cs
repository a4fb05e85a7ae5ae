/*
 * Stand-in for the web sites that HttpTools is pointed at, which can't be reached from here. It is
 * no copy of any of them: every reply is computed from the request it answers.
 *   default          a JSON object echoing method, path with query, every header and the body
 *   ?status=N        that status code; with &location=URL, a Location header too
 *   ?gzip=1          the echo gzip-compressed, with Content-Encoding: gzip
 *   /image?w=W&h=H   a W x H PNG
 * Every reply sets the cookie "served" to the count of requests served so far. The prefix
 * http://*:PORT/ also answers requests sent to it as a proxy, whatever host they name.
 * Usage: mono EchoServer.exe PORT
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace EchoServer
{
    public static class Program
    {
        static int served;

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("EchoServer listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var query = request.QueryString;
            byte[] body;
            if (request.Url.AbsolutePath == "/image")
            {
                using (var bitmap = new Bitmap(int.Parse(query["w"]), int.Parse(query["h"])))
                using (var png = new MemoryStream())
                {
                    using (var graphics = Graphics.FromImage(bitmap))
                        graphics.Clear(Color.SteelBlue);
                    bitmap.Save(png, ImageFormat.Png);
                    body = png.ToArray();
                }
                response.ContentType = "image/png";
            }
            else
            {
                var headers = new Dictionary<string, string>();
                foreach (string name in request.Headers)
                    headers[name] = request.Headers[name];
                string text;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
                var echo = new Dictionary<string, object>
                {
                    { "method", request.HttpMethod },
                    { "path", request.Url.PathAndQuery },
                    { "headers", headers },
                    { "body", text }
                };
                body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(echo));
                response.ContentType = "application/json; charset=utf-8";
                if (query["gzip"] == "1")
                {
                    using (var packed = new MemoryStream())
                    {
                        using (var gzip = new GZipStream(packed, CompressionMode.Compress))
                            gzip.Write(body, 0, body.Length);
                        body = packed.ToArray();
                    }
                    response.AddHeader("Content-Encoding", "gzip");
                }
            }
            if (query["status"] != null)
                response.StatusCode = int.Parse(query["status"]);
            if (query["location"] != null)
                response.RedirectLocation = query["location"];
            response.AppendHeader("Set-Cookie", "served=" + Interlocked.Increment(ref served) + "; Path=/");
            // Without a length, Mono's HttpListener keeps HTTP/1.0 keep-alive clients waiting.
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
