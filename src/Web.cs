/*
 * Sends HTTP GET and POST requests and returns what the server sends back as text, images, files
 * or a redirect target, always with a fixed browser user agent. Each public helper builds its own
 * HttpWebRequest, attaches the caller's raw cookie string as a header and turns failures into an
 * empty string, null or false instead of throwing. `get` and `post` wrap the private
 * single-attempt methods in retry loops that stop at the first non-empty reply. Every HTTPS helper
 * except get302URl first installs CheckValidationResult as the certificate callback for the whole
 * process, so all requests share it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace HttpTools
{
	public class Web
	{
		/// <summary>
		/// Sent as User-Agent by every request in this class, so servers see a desktop browser
		/// rather than a .NET client.
		/// </summary>
		private static readonly string DefaultUserAgent = "Mozilla/5.0 (Windows NT 6.1; Win64; x64; rv:57.0) Gecko/20100101 Firefox/57.0";
		/// <summary>
		/// Static, so a single value is shared by every caller of the class.
		/// </summary>
		public static string golobalCookies = null;
		/// <summary>
		/// Accepts a server certificate only when chain, name and availability checks all report no
		/// errors.
		/// </summary>
		private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		}
		public static MemoryStream downloadImage(string url)
		{
			// ServicePointManager is process-wide, so this assignment also governs HTTPS requests
			// made anywhere else in the program.
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.ContentType = null;
			request.ProtocolVersion = HttpVersion.Version11;
			request.Method = "GET";
			request.CookieContainer = null;
			// Both connecting and reading are capped at 3 seconds, so a slow image host yields
			// null rather than a long stall.
			request.Timeout = 3000;
			request.ReadWriteTimeout = 3000;
			request.UserAgent = DefaultUserAgent;
			try
			{
				using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
				if (response != null)
				{
					Stream s = response.GetResponseStream();
					// Decodes the image first, so a reply that is not an image throws and the
					// method returns null.
					using (Image bitImage = Image.FromStream(s))
					{
						MemoryStream m = new MemoryStream();
						// Re-encodes the image as JPEG whatever format the server sent, and
						// rewinds, so the caller reads from the first byte.
						bitImage.Save(m, System.Drawing.Imaging.ImageFormat.Jpeg);
						m.Position = 0;
						return m;
					}
				}

			}
			catch (Exception ex)
			{
			}
			return null;
		}
		public static Image downloadImage(string url, string cookie)
		{
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.ContentType = null;
			request.ProtocolVersion = HttpVersion.Version10;
			request.Method = "GET";
			request.CookieContainer = null;
			request.Timeout = 3000;
			request.ReadWriteTimeout = 3000;
			request.UserAgent = DefaultUserAgent;
			if (cookie != null)
			{
				// The cookie goes in as a raw header with no CookieContainer, so any Set-Cookie in
				// the reply is not kept.
				request.Headers["Cookie"] = cookie;
			}
			try
			{
				HttpWebResponse response = request.GetResponse() as HttpWebResponse;
				if (response != null)
				{
					Stream s = response.GetResponseStream();
					// The response stream is left open, because GDI+ needs the source stream to
					// stay alive for as long as the Image from FromStream is used.
					return Image.FromStream(s);
				}

			}
			catch (Exception ex)
			{

			}
			return null;
		}
		public static string get(string url, string contentType, string cookie)
		{
			// Makes at most two attempts. The private getwithtry returns "" on any failure, so an
			// empty reply counts as a failure too. For example, a timeout on the first try gives
			// "", the loop waits 100 ms and then tries again.
			for (int i = 0; i < 2; i++)
			{
				string r = Web.getwithtry(url, contentType, cookie);
				if (r != null && r.Length > 0)
				{
					return r;
				}
				System.Threading.Thread.Sleep(100);
			}
			return "";

		}
		public static bool downLoadZip(string filepath, String url, String postdata, String cookie)
		{
			HttpWebRequest request = null;
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			request = WebRequest.Create(url) as HttpWebRequest;
			request.ContentType = "application/x-www-form-urlencoded";
			request.ProtocolVersion = HttpVersion.Version11;
			request.Method = "POST";
			if (cookie != null)
			{
				request.Headers["Cookie"] = cookie;
			}
			request.Timeout = 30000;
			request.ReadWriteTimeout = 30000;
			request.UserAgent = DefaultUserAgent;
			request.Referer = "https://sycm.taobao.com/ipoll/visitor.htm";
			if (postdata != null)
			{
				byte[] data = Encoding.GetEncoding("utf-8").GetBytes(postdata);
				try
				{
					using (Stream stream = request.GetRequestStream())
					{
						stream.Write(data, 0, data.Length);
					}
				}
				catch (Exception ex)
				{

				}
			}
			else
			{
				// With no post data the body is declared as empty, and no request stream is
				// opened.
				request.ContentLength = 0;
			}
			HttpWebResponse response = null;

			try
			{
				response = request.GetResponse() as HttpWebResponse;
			}
			catch (Exception ex)
			{
			}
			try
			{
				if (response != null)
				{
					Stream s = response.GetResponseStream();
					using (BinaryReader reader = new BinaryReader(s, Encoding.UTF8))
					// FileMode.Create overwrites any existing file at filepath.
					using (FileStream fs = new FileStream(filepath, FileMode.Create))
					{
						BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8);
						// Copies the body in chunks of up to 1024 bytes. ReadBytes returns an empty
						// array at end of stream, and that ends the loop.
						while (true)
						{
							byte[] bytes = reader.ReadBytes(1024);
							if (bytes == null || bytes.Length == 0)
							{
								break;
							}
							bw.Write(bytes);
						}
						bw.Flush();
						bw.Close();
						// Reports true once any response body has been written, whatever its HTTP
						// status.
						return true;
					}
				}
			}
			catch (Exception ex)
			{


			}
			return false;
		}
		public static string get302URl(string url)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			// Redirects are not followed, so the Location header of the first reply can be read.
			request.AllowAutoRedirect = false;
			request.Method = "GET";
			request.UserAgent = DefaultUserAgent;
			string location_URL = url;
			try
			{
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				// Only status 301 or 302 replaces the result. Any other status, or an exception,
				// returns the input URL unchanged.
				if (response.StatusCode == HttpStatusCode.MovedPermanently || response.StatusCode == HttpStatusCode.Found)
				{
					location_URL = response.Headers["Location"];
				}
				response.Close();
			}
			catch (Exception ex)
			{
			}
			return location_URL;
		}
		public static string getWithRefer(string url, string refer, string cookie)
		{
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
			request.ProtocolVersion = HttpVersion.Version10;
			request.KeepAlive = true;
			request.Method = "GET";
			request.Timeout = 5000;
			request.ReadWriteTimeout = 5000;
			request.UserAgent = DefaultUserAgent;
			// Referer and Cookie are added only when given, unlike getwithtry, which always sends
			// the fixed Referer.
			if (refer != null)
			{
				request.Referer = refer;
			}
			if (cookie != null)
			{
				request.Headers["Cookie"] = cookie;
			}
			HttpWebResponse response = null;
			try
			{
				response = request.GetResponse() as HttpWebResponse;
			}
			catch (Exception ex)
			{
			}
			// A failed request leaves response null, and the method falls through to "".
			if (response != null)
			{
				try
				{
					Stream s = response.GetResponseStream();
					using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
						return reader.ReadToEnd();
				}
				catch (Exception ex)
				{
				}
			}
			return "";
		}
		public static string getwithtry(string url, string contentType, string cookie, string transitId)
		{
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
			request.ProtocolVersion = HttpVersion.Version10;
			request.KeepAlive = true;
			request.Method = "GET";
			request.Timeout = 5000;
			request.ReadWriteTimeout = 5000;
			request.UserAgent = DefaultUserAgent;
			request.Referer = "https://sycm.taobao.com/ipoll/visitor.htm";
			if (cookie != null)
			{
				// Transit-Id is added only when a cookie is given. With a null cookie neither
				// header is sent.
				request.Headers["Transit-Id"] = transitId;
				request.Headers["Cookie"] = cookie;
			}
			HttpWebResponse response = null;
			try
			{
				response = request.GetResponse() as HttpWebResponse;
			}
			catch (Exception ex)
			{
			}
			if (response != null)
			{
				try
				{
					Stream s = response.GetResponseStream();
					using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
						return reader.ReadToEnd();
				}
				catch (Exception ex)
				{
				}
			}
			return "";

		}
		private static string getwithtry(string url, string contentType, string cookie)
		{
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
			request.ProtocolVersion = HttpVersion.Version10;
			request.KeepAlive = true;
			request.Method = "GET";
			request.Timeout = 5000;
			request.ReadWriteTimeout = 5000;
			request.UserAgent = DefaultUserAgent;
			request.Referer = "https://sycm.taobao.com/ipoll/visitor.htm";
			if (cookie != null)
			{
				request.Headers["Cookie"] = cookie;
				// The AccessToken header, like the cookie, is sent only when cookie is non-null.
				request.Headers["AccessToken"] = "YOUR_ACCESS_TOKEN";
			}
			HttpWebResponse response = null;
			try
			{
				response = request.GetResponse() as HttpWebResponse;
			}
			catch (Exception ex)
			{
			}
			if (response != null)
			{
				try
				{
					Stream s = response.GetResponseStream();
					using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
						return reader.ReadToEnd();
				}
				catch (Exception ex)
				{
				}
			}
			return "";

		}
		public static string getwithtry2(string url, string contentType, string cookie)
		{
			// An empty URL returns "" at once, before any request is created. A null url would
			// throw here instead.
			if (url.Length == 0)
			{
				return "";
			}
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
			request.ProtocolVersion = HttpVersion.Version10;
			request.KeepAlive = true;
			request.Method = "GET";
			request.Timeout = 5000;
			request.ReadWriteTimeout = 5000;
			request.UserAgent = DefaultUserAgent;
			if (cookie != null)
			{
				request.Headers["Cookie"] = cookie;
			}
			HttpWebResponse response = null;
			try
			{
				response = request.GetResponse() as HttpWebResponse;
			}
			catch (Exception ex)
			{
			}
			if (response != null)
			{
				try
				{
					Stream s = response.GetResponseStream();
					// The match is exact and case-sensitive on "gzip". Any other encoding,
					// including none, is read as plain UTF-8 text.
					if ("gzip".Equals(response.ContentEncoding))
					{
						System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress);  //解压缩
						using (StreamReader readerInflate = new StreamReader(gzipStream, Encoding.UTF8))
							return readerInflate.ReadToEnd();
					}
					else
					{
						using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
							return reader.ReadToEnd();
					}
				}
				catch (Exception ex)
				{
				}
			}
			return "";

		}
		/// <summary>
		/// Single POST attempt with a form-encoded UTF-8 body and a 30-second timeout. Every
		/// failure path returns "", which the retry loop in post depends on.
		/// </summary>
		private static string postwithtry(string url, string contentType, string cookie, string postdata)
		{
			HttpWebRequest request = null;
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
			request = WebRequest.Create(url) as HttpWebRequest;
			request.ContentType = "application/x-www-form-urlencoded";
			request.ProtocolVersion = HttpVersion.Version11;
			request.Method = "POST";
			if (cookie != null)
			{
				request.Headers["Cookie"] = cookie;
			}
			request.Timeout = 30000;
			request.ReadWriteTimeout = 30000;
			request.UserAgent = DefaultUserAgent;
			request.Referer = "https://sycm.taobao.com/ipoll/visitor.htm";
			if (postdata != null)
			{
				byte[] data = Encoding.GetEncoding("utf-8").GetBytes(postdata);
				try
				{
					using (Stream stream = request.GetRequestStream())
					{
						stream.Write(data, 0, data.Length);
					}
				}
				catch (Exception ex)
				{

				}
			}
			else
			{
				request.ContentLength = 0;
			}
			HttpWebResponse response = null;

			try
			{
				response = request.GetResponse() as HttpWebResponse;
			}
			catch (Exception ex)
			{
			}
			try
			{
				if (response != null)
				{
					Stream s = response.GetResponseStream();
					// No encoding is given, so StreamReader reads as UTF-8 unless the body starts
					// with a byte order mark.
					using (StreamReader reader = new StreamReader(s))
					{
						var v = reader.ReadToEnd();
						return v != null ? v : "";
					}
				}
			}
			catch (Exception ex)
			{


			}
			return "";

		}
		public static string post(string url, string contentType, string cookie, string postdata)
		{
			int count = 3;
			// Up to three attempts with no pause between them. The first non-empty reply is
			// returned, and "" comes back only if all three are empty.
			for (int i = 0; i < count; i++)
			{
				String textResult = postwithtry(url, contentType, cookie, postdata);

				if (textResult != null && textResult.Length > 0)
				{
					return textResult;
				}

			}
			return "";
		}
	}
}
