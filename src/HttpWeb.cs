/*
 * Turns pasted raw request-header text into configured HttpWebRequest objects, sends them
 * (optionally with a UTF-8 POST body), and reads the replies back as text, JSON dictionaries or
 * JObjects. A caller passes header text, a request and a CookieContainer to UseCookieRequest or
 * UseCookieResponse. Those methods split the Cookie line into Cookie objects scoped to the
 * request's host, hand the other lines to SetHttpHeaders, and apply the shared static proxyObject
 * when it is set. Response readers run the body through StripHT before parsing. Timestamp helpers
 * derive Unix-style values from tick counts, cookie helpers reach into CookieContainer's
 * non-public tables by reflection, and PropertyPath lists and resolves dotted paths to leaf values
 * inside a JObject.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;

namespace HttpTools
{
    /// <summary>
    /// Holds only static helpers; the state shared between calls is proxyObject and the
    /// process-wide certificate callback that UseCookieRequest installs.
    /// </summary>
    public class HttpWeb
    {
        /// <summary>
        /// When non-null, UseCookieRequest and UseCookieResponse assign it to each request they
        /// handle; because it is static, setting it affects every caller at once.
        /// </summary>
        public static WebProxy proxyObject;
        /// <summary>
        /// 设置报文头
        /// </summary> 
        /// <param name="requestHeaders">报文头字符串</param> 
        /// <param name="http">被格式化后的报文头请求类</param> 
        public static void SetHttpHeaders(string requestHeaders, HttpWebRequest http,CookieContainer cookieContainer)
        {
            // Splits on '\n' only; the '\r' left over from CRLF text is trimmed from each name and
            // value below.
            var heads = requestHeaders.Split('\n');//按行分离
            foreach (string headerLine in heads)
            {
                // A line is used only if it holds a colon, so a request line such as "GET /
                // HTTP/1.1" is ignored, and only if a name comes before it, so a pseudo-header
                // such as ":authority: host" is ignored too. Any line whose text contains
                // "content-length", "connection" or "cookie" anywhere, value included and in any
                // case, is skipped: the first two are set by HttpWebRequest itself, and cookies go
                // through the container.
                if (headerLine.Split(':').Length > 1 && headerLine.Split(':')[0].Trim(' ', '\r', '\n', '\t').Length > 0 && !headerLine.ToLower().Contains("content-length") && !headerLine.ToLower().Contains("connection") && !headerLine.ToLower().Contains("cookie"))
                {

                    // Only the text before the first colon is the name; it is normalised so the
                    // switch matches in any case, for example "user-agent" becomes "User-Agent".
                    var head = toCamelCase(headerLine.Split(':')[0].Trim(' ', '\r', '\n', '\t'), '-'); //报文头名转驼峰法
                    var value = headerLine.Substring(headerLine.IndexOf(':') + 1).Trim(' ', '\r', '\n', '\t'); //去除前后多余空格
                    // Restricted headers must be set through their properties, because Headers.Add
                    // throws for them; Host and Expect are dropped so the request uses its own
                    // values.
                    switch (head)
                    {
                        case "Host":
                            break;
                        case "Connection":
                            break;
                        case "User-Agent":
                            http.UserAgent = value;
                            break;
                        case "Referer":
                            http.Referer = value;
                            break;
                        case "Accept":
                            http.Accept = value;
                            break;
                        case "Content-Type":
                            http.ContentType = value;
                            break;
                        // The pasted date is ignored; the request always sends a time seven days
                        // before the local current time.
                        case "If-Modified-Since":
                            var time = DateTime.Now;
                            time = time.AddDays(-7);
                            http.IfModifiedSince = time;
                            break;
                        case "Expect":
                            break;
                        default:
                            // Every other header is added as written; a repeated name adds a
                            // further value.
                            http.Headers.Add(head, value);
                            break;
                    }
                }
            }
            // Attaching the caller's container here lets the cookie code in UseCookieRequest and
            // UseCookieResponse fill the same container the request will send.
            http.CookieContainer = cookieContainer;
        }

        /// <summary>
        /// https验证
        /// </summary> 
        /// <param name="sender"></param> 
        /// <param name="certificate"></param> 
        /// <param name="chain"></param> 
        /// <param name="errors"></param> 
        /// <returns></returns> 
        public static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Accepts a certificate only when there are no SSL policy errors at all.
            return errors == SslPolicyErrors.None; //仅接受有效证书
        }

        /// <summary>
        /// 从报文头中读取Cookie值 
        /// </summary> 
        /// <param name="key"></param> 
        /// <param name="requestHeadersStr"></param> 
        /// <returns></returns> 
        public static string GetValueByCookieName(string key, string requestHeadersStr)
        {
            // Stays empty when no pair matches, so the caller gets "" rather than null.
            var value = string.Empty; //预设返回值
            var heads = requestHeadersStr.Split('\n'); //请求从头分离
            var cookiestr = "";
            foreach (var httpheader in heads)
            {
                // This is a case-insensitive substring test; when several lines contain "cookie",
                // the last one wins.
                if (httpheader.ToLower().Contains("cookie"))
                    cookiestr = httpheader.Substring(httpheader.IndexOf(':') + 1).Trim(' ', '\r', '\n', '\t');
            }

            // A later duplicate name overrides an earlier one. Example: "Cookie: a=1; b=x,y" with
            // key "b" gives "x%2Cy". A segment without '=' makes IndexOf return -1, so the whole
            // segment serves as both name and value.
            foreach (var s in cookiestr.Split(';')) //可以获得多cookie值
            {
                var cookiekey = s.Split('=')[0].Trim();
                var cookievalue = s.Substring(s.IndexOf('=') + 1).Trim().Replace(",", "%2C");
   
                // Names are compared ordinally and case-sensitively, after trimming.
                if (cookiekey == key)
                    value = cookievalue; //想要获取的值，历遍结果赋值
            }
            return value;
        }


         

        /// <summary>
        /// 使用Cookie和指定的http对象用于请求，和其它请求方式不同
        /// </summary> 
        /// <param name="cookieContainer">CookieContainer值</param> 
        /// <param name="http">请求的http对象，应实现cookie类型一致</param> 
        /// <param name="requestHeadersStr">http请求头</param> 
        /// <returns></returns> 
        public static HttpWebRequest UseCookieRequest(HttpWebRequest http, CookieContainer cookieContainer,
            string requestHeadersStr)
        {
            //解决https问题
            ServicePointManager.ServerCertificateValidationCallback =
                (RemoteCertificateValidationCallback)Delegate.Combine(
                    ServicePointManager.ServerCertificateValidationCallback,
                    new RemoteCertificateValidationCallback(CheckValidationResult));
            // The certificate callback set just above is process-wide and combined with any
            // handler already registered; for a combined delegate, the value returned is the last
            // handler's.
            if (proxyObject != null)
                http.Proxy = proxyObject;

            // A null container is replaced so the request always carries one, but the caller's
            // variable still holds null and never sees these cookies.
            if (cookieContainer == null)
                cookieContainer = new CookieContainer();

            // Uses the same rule as GetValueByCookieName: the last line containing "cookie"
            // supplies the cookie string.
            var heads = requestHeadersStr.Split('\n'); //请求从头分离
             var cookiestr = "";
            foreach (var httpheader in heads)
            {
                if (httpheader.ToLower().Contains("cookie"))
                    cookiestr = httpheader.Substring(httpheader.IndexOf(':') + 1).Trim(' ', '\r', '\n', '\t');
            }

            // SetHttpHeaders attaches the container before the loop below fills it.
            SetHttpHeaders(requestHeadersStr, http, cookieContainer); //请求头的其它部分
            Dictionary<string, string> dic = new Dictionary<string, string>();


            var cookiearray = cookiestr.Split(';');
            foreach (var cookie in cookiearray)
            {
                // Empty segments, from a trailing ';' or a missing Cookie line, are skipped
                // because they cannot form a Cookie.
                if (string.IsNullOrEmpty(cookie))
                {
                    continue;
                }
                var cookieName = cookie.Split('=')[0].Trim();
                var cookieValue = cookie.Substring(cookie.IndexOf('=') + 1).Trim(' ', '\r', '\n', '\t');


                // Here the first occurrence of a name wins, unlike GetValueByCookieName: "a=1;
                // a=2" stores a=1.
                if (!dic.Keys.Contains(cookieName)) dic.Add(cookieName, cookieValue);
            }
            // Cookies are added to the container in name order rather than header order.
            var cookieNames = from objDic in dic
                              orderby objDic.Key
                              select objDic.Key; 

            foreach (var s in cookieNames)
            {
                // A value containing a comma is URL-encoded whole, so "x,y" becomes "x%2cy",
                // because CookieContainer rejects a raw comma in a value. Each cookie is bound to
                // the request's host name, without its port, and expires twelve hours from now.
                if (dic[s].Contains(","))
                    cookieContainer.Add(new Cookie(s, HttpUtility.UrlEncode(dic[s])) { Domain = http.RequestUri.Host, Expires = DateTime.Now.AddHours(12)}); 
                else
                    cookieContainer.Add(new Cookie(s, dic[s]) { Domain = http.RequestUri.Host, Expires = DateTime.Now.AddHours(12) }); 
            }
            http.CookieContainer = cookieContainer;

             HttpWebResponse response;
            // Sends the request. An error status arrives as a WebException whose Response holds
            // the server's reply, or null when no reply arrived. The caller receives only the
            // request object, not this response.
            try
            {
                response = (HttpWebResponse)http.GetResponse();
            }
            catch (WebException e)
            {
                response = (HttpWebResponse)e.Response;
            }
             return http;
        }

        /// <summary>
        /// 将字符串转为驼峰，且大写
        /// </summary> 
        /// <param name="s"></param> 
        /// <param name="c"></param> 
        /// <returns></returns> 
        public static string toCamelCase(string s, char c)
        {
            // Lowercasing first makes input case irrelevant: "CONTENT-TYPE" and "content-type"
            // both give "Content-Type".
            s = s.ToLower();
            var list = new List<string>();
            // Each segment's first character is uppercased, so every segment must be non-empty:
            // "a--b" or a trailing separator makes s1[0] throw.
            foreach (string s1 in s.Split(c))
            {
                list.Add(s1[0].ToString().ToUpper() + s1.Substring(1));
            }
             
            // Joins with the same separator, so separators are kept in the result.
            return String.Join(c.ToString(), list);
        }

        /// <summary>
        /// 将带限定符的字符串转换为驼峰命名法（首字母大写）
        /// </summary> 
        /// <param name="s">原始字符串</param> 
        /// <returns></returns> 
        public static string toCamelCase(string s)
        {
            // Unlike the two-argument overload, the dash is removed and the first character stays
            // lower: "content-type" becomes "contentType".
            var del = '-';
            if (s == null)
            {
                return null;
            }

            s = s.ToLower();
            var sb = new StringBuilder(s.Length);
            var upper = false;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Several dashes in a row only keep upper set, and a trailing dash vanishes
                // without effect.
                if (c == del)
                {
                    upper = true;
                }
                else if (upper)
                {
                    sb.Append(c.ToString().ToUpper());
                    upper = false;
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 获取响应的正文，可指定编码，返回字符串和HttpWebResponse对象
        /// </summary> 
        /// <param name="http"></param> 
        /// <param name="enc">编码方式</param> 
        /// <returns></returns> 
        public static Tuple<string, HttpWebResponse> getResponseText(HttpWebRequest http, Encoding enc)
        {

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)http.GetResponse();
            }
            catch (WebException exp)
            {
                // On any WebException the body is not read: a fixed marker string is returned
                // together with the error response, which is null when no reply arrived.
                response = (HttpWebResponse)exp.Response;
                return Tuple.Create("{code:\"Error\"}", response); //返回Error
            }


            var responseStream = response.GetResponseStream();


            // The given encoding is used unless the stream begins with a byte order mark, which
            // StreamReader detects. Disposing the reader closes the stream, but the response
            // object itself is handed back to the caller.
            using (var streamReader = new StreamReader(responseStream, enc ))
            {
                var str = streamReader.ReadToEnd();
                return Tuple.Create(str, response);

            }
        }


        /// <summary>
        /// 获取响应的正文，传入一个HttpWebResponse对象
        /// </summary> 
        /// <param name="response"></param> 
        /// <returns></returns> 
        public static string getResponseText(HttpWebResponse response)
        {
            var text = "";
            // Reads with StreamReader's default UTF-8 and runs the text through StripHT, so
            // anything shaped like a tag is removed; a null stream yields "".
            using (var responseStream = response.GetResponseStream())
            {

                if (responseStream != null)
                {
                    using (var streamReader = new StreamReader(responseStream))
                    {

                        text = StripHT(streamReader.ReadToEnd()); //去除媒体字符串
                    }
                }
            }

            return text;
        }


        /// <summary>
        /// 使用Cookie进行POST请求
        /// </summary> 
        /// <param name="http">请求对象</param> 
        /// <param name="cookieContainer">cookie</param> 
        /// <param name="CookieStr">原始请求头</param> 
        /// <param name="payload">请求的消息体</param> 
        /// <returns></returns> 
        public static HttpWebResponse UseCookieResponse(HttpWebRequest http,
            CookieContainer cookieContainer, string CookieStr, string payload)
        {

            if (proxyObject != null)
                http.Proxy = proxyObject;

            // The header text is scanned exactly as in UseCookieRequest; the last line containing
            // "cookie" supplies the pairs.
            var heads = CookieStr.Split('\n'); //请求从头分离
            var cookiestr = "";
            foreach (var httpheader in heads)
            {
                if (httpheader.ToLower().Contains("cookie"))
                    cookiestr = httpheader.Substring(httpheader.IndexOf(':') + 1).Trim(' ', '\r', '\n', '\t');
            }

            SetHttpHeaders(CookieStr, http, cookieContainer); //请求头的其它部分

            var cookiearray = cookiestr.Split(';');
            foreach (var cookie in cookiearray)
            {
                // Empty segments, from a trailing ';' or a missing Cookie line, are skipped
                // because they cannot form a Cookie.
                if (string.IsNullOrEmpty(cookie))
                {
                    continue;
                }
                var cookiekey = cookie.Split('=')[0].Trim(); //获取cookie键
                // Commas become uppercase "%2C" here, unlike the UrlEncode output in
                // UseCookieRequest; no expiry is set, so these are session cookies.
                var cookievalue = cookie.Substring(cookie.IndexOf('=') + 1).Trim().Replace(",", "%2C"); //获取cookie值

                // Duplicates are not filtered; each pair is added in header order. cookieContainer
                // must not be null, as no replacement is made here.
                cookieContainer.Add(new Cookie(cookiekey, cookievalue) { Domain = http.RequestUri.Host});
            }

            return getPostResponse(http, payload);
        }

        /// <summary>
        /// ContentLength is the UTF-8 byte count, not the character count: "é" counts as 2. It must
        /// be set before GetRequestStream, and the stream closed before GetResponse.
        /// </summary>
        public static HttpWebResponse getPostResponse(HttpWebRequest request, string payload)
        {
            request.Method = "POST";
            var payloadByte = Encoding.UTF8.GetBytes(payload);
            request.ContentLength = payloadByte.Length;

            var RequestStream = request.GetRequestStream();
            RequestStream.Write(payloadByte, 0, payloadByte.Length);
            RequestStream.Close();

            HttpWebResponse response;
            try
            {
                // An error status is caught, and its attached response returned; that is null when
                // no reply arrived.
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exp)
            {
                response = (HttpWebResponse)exp.Response;
            }

            return response;
        }

        /// <summary>
        /// Reads the body, strips tag-shaped text with StripHT (even inside JSON string values, so
        /// "&lt;b&gt;" disappears), then parses with JavaScriptSerializer; the top level must be a
        /// JSON object.
        /// </summary>
        public static Dictionary<string, object> deserilizeJson(HttpWebResponse response)
        {
            var json = "";

            using (var responseStream = response.GetResponseStream())
            {

                if (responseStream != null)
                {
                    using (var streamReader = new StreamReader(responseStream))
                    {

                        json = StripHT(streamReader.ReadToEnd()); //去除媒体字符串
                    }
                }
            }

            var json_serializer = new JavaScriptSerializer();
            var json_dictionary = json_serializer.Deserialize<Dictionary<string, object>>(json);

            return json_dictionary;
        }

        /// <summary>
        /// Reads and strips the body like deserilizeJson but parses with Newtonsoft; JObject.Parse
        /// throws when the text is empty or not a JSON object.
        /// </summary>
        public static JObject deserilizeJObject(HttpWebResponse response)
        {
            var json = "";
            JObject json_dictionary;

            using (var responseStream = response.GetResponseStream())
            {

                if (responseStream != null)
                {
                    using (var streamReader = new StreamReader(responseStream))
                    {

                        json = StripHT(streamReader.ReadToEnd()); //去除媒体字符串
                    }
                }
            }

            json_dictionary = JObject.Parse(json);

            return json_dictionary;
        }

        /// <summary>
        /// Serializes obj to JSON text with JavaScriptSerializer, giving the same result as
        /// serializerJson.
        /// </summary>
        public static string deserilizeString(object obj)
        {
            var json_serializer = new JavaScriptSerializer();
            var json = json_serializer.Serialize(obj);
            return json;
        }

        /// <summary>
        /// Parses the text directly, without passing it through StripHT.
        /// </summary>
        public static Dictionary<string, object> deserilizeJson(string text)
        {

            var json_serializer = new JavaScriptSerializer();
            var json_dictionary = json_serializer.Deserialize<Dictionary<string, object>>(text);

            return json_dictionary;
        }

        public static string serializerJson(object o)
        {
            var json_serializer = new JavaScriptSerializer();
            var json = json_serializer.Serialize(o);
            return json;
        }

        /// <summary>
        /// The lazy pattern removes each shortest "&lt;...&gt;" run: "&lt;b&gt;hi&lt;/b&gt;" gives
        /// "hi". Because '.' does not match a newline, a tag broken across lines stays, and
        /// "&lt;&gt;" stays because .+ needs one character; plain text like "a &lt; b &gt; c" loses
        /// "&lt; b &gt;".
        /// </summary>
        public static string StripHT(string strHtml)
        {
            Regex r = new Regex(@"<.+?>", RegexOptions.IgnoreCase);
            var result = r.Replace(strHtml, "");
            return result;
        }

   

        /// <summary>
        /// 获取 UNIXTIME
        /// </summary> 
        /// <returns></returns> 
        public static string get_timestamp()
        {
            // UTC now minus 1970-01-01, in seconds. Convert.ToInt32 rounds to the nearest value,
            // so the result can be one more than the truncated value from get_timestamp2.
            var now = DateTime.UtcNow;
            var timeSpan = now.Subtract(new DateTime(1970, 1, 1));
            return Convert.ToInt32(timeSpan.TotalSeconds).ToString();
        }

        /// <summary>
        /// 获取 UNIXTIME
        /// </summary> 
        /// <returns></returns> 
        public static string get_timestamp2()
        {
            // Ticks are 100 ns, so dividing the tick difference by 10,000,000 gives whole seconds,
            // truncated toward zero.
            var now = DateTime.Now;
            now = now.ToUniversalTime();
            long nowTicks = now.Ticks;
            long SinceTicks = 621355968000000000;
            long SinceDiff = nowTicks - SinceTicks;

            return (SinceDiff / TimeSpan.TicksPerSecond).ToString();
        }


        public static string get_timestamp2(int len)
        {
            var now = DateTime.Now;
            now = now.ToUniversalTime();
            long nowTicks = now.Ticks;
            long SinceTicks = 621355968000000000;
            long SinceDiff = nowTicks - SinceTicks;
            // len picks the unit through the divisor 10^(17-len): len 10 divides by 10^7 and gives
            // seconds, len 13 divides by 10^4 and gives milliseconds.
            return (SinceDiff / Convert.ToInt32(Math.Pow(10, 18 - len - 1))).ToString();
        }

/// <summary>
/// 获取 UNIXTIME
/// </summary> 
/// <returns></returns> 
        public static string get_timestamp3()
        {
            var now = DateTime.Now;
            now = now.ToUniversalTime();
            long nowTicks = now.Ticks;
            long SinceTicks = 621355968000000000;
            long SinceDiff = nowTicks - SinceTicks;
            // Returns the raw difference in 100 ns ticks, with no division.
            return SinceDiff.ToString();
        }

        /// <summary>
        /// 获取 Cookie
        /// </summary> 
        /// <param name="key"></param> 
        /// <param name="cc"></param> 
        /// <returns></returns> 
        public static string GetValueByCookieName(string key, CookieContainer cc)
        {
            // Reads the container's non-public m_domainTable field by reflection and then each
            // entry's m_list field; InvokeMember throws MissingFieldException if the runtime's
            // CookieContainer lacks them. Hashtable order is unspecified, so when one name exists
            // under several domains, any of them may be returned.
            Hashtable table = (Hashtable)cc.GetType().InvokeMember("m_domainTable",
                BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                null, cc, new object[] { });

            foreach (object pathList in table.Values)
            {
                SortedList lstCookieCol = (SortedList)pathList.GetType().InvokeMember("m_list",
                    BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                    null, pathList, new object[] { });

                foreach (CookieCollection colCookies in lstCookieCol.Values)
                    foreach (Cookie c in colCookies)
                        if (c.Name.ToLower() == key.ToLower())
                        {
                            return c.Value;
                        }
            }
            return "";
        }


        /// <summary>
        /// 获取所有 Cookie
        /// </summary> 
        /// <param name="cc"></param> 
        /// <returns></returns> 
        public static List<Cookie> GetAllCookies(CookieContainer cc)
        {
            // Uses the same reflection walk as GetValueByCookieName and gathers every cookie
            // across all domains and paths, without filtering.
            Hashtable table = (Hashtable)cc.GetType().InvokeMember("m_domainTable",
                BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                null, cc, new object[] { });
            List<Cookie> lstCookies = new List<Cookie>();
            foreach (object pathList in table.Values)
            {
                SortedList lstCookieCol = (SortedList)pathList.GetType().InvokeMember("m_list",
                    BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                    null, pathList, new object[] { });
                foreach (CookieCollection colCookies in lstCookieCol.Values)
                    foreach (Cookie c in colCookies)
                        lstCookies.Add(c);
            }

            return lstCookies;
        }



        /// <summary>
        /// 赋值cookie
        /// </summary> 
        /// <param name="cc"></param> 
        /// <returns></returns> 
        public static CookieContainer InitCookie(CookieContainer cc)
        {
            // Builds a new container holding every cookie from cc; the Domain of each Cookie
            // object enumerated from cc is set to one fixed domain before it is added.
            CookieContainer cookies = new CookieContainer();
            Hashtable table = (Hashtable)cc.GetType().InvokeMember("m_domainTable",
                BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                null, cc, new object[] { });

            foreach (object pathList in table.Values)
            {
                SortedList lstCookieCol = (SortedList)pathList.GetType().InvokeMember("m_list",
                    BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                    null, pathList, new object[] { });
                foreach (CookieCollection colCookies in lstCookieCol.Values)
                    foreach (Cookie c in colCookies)
                    {
                        c.Domain = ".qq.com";
                        cookies.Add(c);
                    }
            }

            return cookies;
        }
    }

    /// <summary>
    /// Names a location in a JSON object as a chain of property names, each node pointing to its
    /// parent; name and parent are set only in the constructors.
    /// </summary>
    internal class PropertyPath : IComparable<PropertyPath>, IEquatable<PropertyPath>
    {
        string PropertyName { get; set; }
        PropertyPath ParentProperty { get; set; }

        public PropertyPath(string propertyName)
        {
            this.PropertyName = propertyName;
        }

        public PropertyPath(PropertyPath parent, string propertyName)
            : this(propertyName)
        {
            this.ParentProperty = parent;
        }

        /// <summary>
        /// Resolves the parent first, recursing up to the root, then reads this name; the result is
        /// null when any step is missing or not an object. Example: path b.c on {"b":{"c":2}} gives
        /// 2, and on {"b":5} gives null.
        /// </summary>
        public JToken GetValue(JObject obj)
        {
            if (this.ParentProperty != null)
            {
                JToken parentValue = this.ParentProperty.GetValue(obj);
                if (parentValue?.Type == JTokenType.Object)
                {
                    JObject dict = (JObject)parentValue;
                    return dict.GetValue(this.PropertyName);
                }

                return null;
            }
            
            return obj.GetValue(this.PropertyName);
        }

        /// <summary>
        /// A path with no parent sorts after any path with one; two nested paths compare their
        /// parents first, then their names ordinally. Example: "c" against "a.b" returns 1.
        /// </summary>
        public int CompareTo(PropertyPath other)
        {
            if (this.ParentProperty == null)
            {
                if (other.ParentProperty != null)
                    return 1;
            }
            else
            {
                if (other.ParentProperty == null)
                    return -1;

                int parentCompare = this.ParentProperty.CompareTo(other.ParentProperty);
                if (parentCompare != 0)
                    return parentCompare;
            }

            return string.Compare(this.PropertyName, other.PropertyName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Joins names from the root down with dots, for example "b.c".
        /// </summary>
        public override string ToString()
        {
            if (this.ParentProperty != null)
                return this.ParentProperty + "." + this.PropertyName;

            return this.PropertyName;
        }

        public static List<PropertyPath> GetPropertyPaths(JObject obj)
        {
            List<PropertyPath> list = new List<PropertyPath>();

            GetPropertyPaths(list, obj, null);

            return list;
        }

        /// <summary>
        /// Walks depth-first, adding only leaf values. Example: {"a":1,"b":{"c":2},"d":[3]} yields
        /// a and b.c.
        /// </summary>
        static void GetPropertyPaths(List<PropertyPath> list, JObject obj, PropertyPath parent)
        {
            foreach (JProperty property in obj.Properties())
            {
                switch (property.Value.Type)
                {
                    // A nested object is recursed into and not listed itself, so an empty object
                    // adds nothing.
                    case JTokenType.Object:
                        GetPropertyPaths(list, (JObject)property.Value, new PropertyPath(parent, property.Name));
                        break;
                    // Arrays, and everything inside them, are skipped entirely.
                    case JTokenType.Array:
                        break;
                    default:
                        list.Add(new PropertyPath(parent, property.Name));
                        break;
                }
            }
        }

        /// <summary>
        /// Equality is structural: names must be equal ordinally and parents equal recursively,
        /// through the static object.Equals, which calls this override.
        /// </summary>
        public bool Equals(PropertyPath other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(this.PropertyName, other.PropertyName) && Equals(this.ParentProperty, other.ParentProperty);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so an instance of a derived type never compares equal.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((PropertyPath)obj);
        }

        // override object.GetHashCode
        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the name's hash with the parent's recursive hash using 397, so equal paths
                // always hash equal; unchecked lets the multiplication wrap instead of throwing.
                return ((this.PropertyName != null ? this.PropertyName.GetHashCode() : 0) * 397) ^ (this.ParentProperty != null ? this.ParentProperty.GetHashCode() : 0);
            }
        }
    }
}
