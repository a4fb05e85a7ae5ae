/*
 * The library's one short example: sends raw request headers, as pasted from a browser, to a URL
 * and prints the reply and the cookies the container then holds.
 * Usage: mono Example.exe URL HEADERS_FILE [PAYLOAD]   (with PAYLOAD, a POST)
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using HttpTools;

namespace Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            var headers = File.ReadAllText(args[1]);
            var cookies = new CookieContainer();
            var http = (HttpWebRequest)WebRequest.Create(args[0]);
            if (args.Length > 2)
                Console.WriteLine(HttpWeb.getResponseText(HttpWeb.UseCookieResponse(http, cookies, headers, args[2])));
            else
                Console.WriteLine(HttpWeb.getResponseText(HttpWeb.UseCookieRequest(http, cookies, headers), Encoding.UTF8).Item1);
            foreach (var cookie in HttpWeb.GetAllCookies(cookies))
                Console.WriteLine("cookie " + cookie.Name + "=" + cookie.Value);
        }
    }
}
