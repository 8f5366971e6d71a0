/*
 * Signs a user in to a remote web service and keeps the resulting session cookie in static fields
 * shared by every method here. A QR path calls GetQrImage, which stores auth_code, and then polls
 * GetLoginInfoHeart. A password path calls GetVerCodeImage and then LoginBilibili, which
 * RSA-encrypts the password with a key from GetPublicKey. NewLoginBilibili instead sends
 * MD5-signed queries. Most requests send loginCookie, which refreshCookie rebuilds from response
 * cookies or the login methods extend from a response header. A successful login copies the cookie
 * into Common.PublicConfig.BilibiliCookie, and UpdateCookie writes it AES-encrypted to a file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using Gma.QrCodeNet.Encoding;
using Gma.QrCodeNet.Encoding.Windows.Render;
using System.Windows.Forms;

namespace Dal.bi
{
    /// <summary>
    /// All state is static, so the session lives for the whole process, and the static constructor
    /// sets every string field to empty before first use.
    /// </summary>
    public static class Login
    {
        /// <summary>
        /// Cookie text sent as a request header. Empty means no session yet, and each request
        /// builder then attaches a fresh CookieContainer instead of the header.
        /// </summary>
        private static string loginCookie;
        /// <summary>
        /// First value seen for the cookie named by LookupString(12430). refreshCookie fills it
        /// only while it is empty, so later values are ignored.
        /// </summary>
        private static string access_key = String.Empty;
        /// <summary>
        /// Set by GetQrImage and sent by GetLoginInfoHeart. While it is empty, polling returns an
        /// empty string without any request.
        /// </summary>
        private static string auth_code = String.Empty;
        /// <summary>
        /// Fixed query prefix set in the static constructor. It leads every query built by
        /// NewLoginBilibili, so it is part of every signed string.
        /// </summary>
        private static string serviceQuery;

        /// <summary>
        /// Opens or refreshes the session by sending a GET, discarding the body and keeping only
        /// the cookies from the response. GetVerCodeImage, GetQrImage and InitializeSession call it
        /// before their own requests.
        /// </summary>
        private static void check_yqmCookie()
        {
            // NewDouble text such as 0.5183 is appended to the URL, so each call requests a
            // different address.
            HttpWebRequest request =
                (HttpWebRequest) WebRequest.Create(Common.PublicConfig.HttpProt + (string)LookupString(12306) + new Random().NextDouble());
            // Only a request with a CookieContainer has its response cookies parsed into
            // response.Cookies, which is why the no-session branch sets one.
            if (loginCookie == "")
                request.CookieContainer = new CookieContainer();
            else
                request.Headers.Add((string)LookupString(12414), loginCookie);
            // A non-success status makes GetResponse throw WebException, and this sits outside the
            // try, so the exception reaches the caller.
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();

            try
            {
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.Default);
                // The body is read to the end and discarded, because only the response cookies
                // matter here.
                reader.ReadToEnd();
                refreshCookie(response.Cookies);
            }
            finally
            {
                if (response != null) response.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds loginCookie from two named cookies. Example: if the access cookie carries A and
        /// the other carries B, loginCookie becomes the text of LookupString(12464), then A, then
        /// LookupString(12476), then B.
        /// </summary>
        private static void refreshCookie(CookieCollection cookies)
        {
            // An empty collection leaves loginCookie unchanged. Any other collection rewrites it,
            // even when neither named cookie is present.
            if (cookies.Count == 0) return;

            string value = string.Empty;
            foreach (System.Net.Cookie cookie in cookies)
            {
                string name = cookie.Name;
                // Cookies without a name are skipped before the comparisons.
                if (name == null) continue;
                if (name == (string)LookupString(12430))
                {
                    if (access_key == "")
                        access_key = cookie.Value;
                }
                else if (name == (string)LookupString(12440))
                {
                    // No uniqueness is enforced, so if the name repeats, the last value wins. If
                    // it never appears, value stays empty and loginCookie ends with an empty
                    // second part.
                    value = cookie.Value;
                }
            }
            loginCookie = string.Concat((string)LookupString(12464), access_key, (string)LookupString(12476), value);
        }

        /// <summary>
        /// Fetches the key text and a hash in one GET. Both are pulled out of the body by
        /// NewC.GetString with two looked-up marker strings each, and the hash goes back through
        /// the out parameter. Cookies are refreshed on the way, and LoginBilibili strips a
        /// substring from the key before using it.
        /// </summary>
        private static string GetPublicKey(out string hash)
        {
            HttpWebRequest request =
                (HttpWebRequest)WebRequest.Create(Common.PublicConfig.HttpProt + (string)LookupString(12506) + new Random().NextDouble());
            if (loginCookie == "")
                request.CookieContainer = new CookieContainer();
            else
                request.Headers.Add((string)LookupString(12414), loginCookie);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            try
            {
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.Default);
                string data = reader.ReadToEnd();
                // The key and hash are parsed before refreshCookie runs, so a parse failure leaves
                // loginCookie as it was. The finally block still disposes the response.
                string key = NewC.GetString(data, (string)LookupString(12598), (string)LookupString(12616), false, 0);
                hash = NewC.GetString(data, (string)LookupString(12624), (string)LookupString(8756), false, 0);
                refreshCookie(response.Cookies);
                return key;
            }
            finally
            {
                if (response != null) response.Dispose();
            }
        }

        /// <summary>
        /// Sends a GET to the given URL only to feed its cookies to refreshCookie. It reads no
        /// body.
        /// </summary>
        private static void RequestWithCookie(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (loginCookie == "")
                request.CookieContainer = new CookieContainer();
            else
                request.Headers.Add((string)LookupString(12414), loginCookie);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            try
            {
                refreshCookie(response.Cookies);
            }
            finally
            {
                if (response != null) response.Dispose();
            }
        }

        /// <summary>
        /// Returns the captcha image. check_yqmCookie runs first, so this request carries the
        /// session that the login post will later use.
        /// </summary>
        public static Bitmap GetVerCodeImage()
        {
            check_yqmCookie();
            HttpWebRequest request =
                (HttpWebRequest)WebRequest.Create(Common.PublicConfig.HttpProt + (string)LookupString(12644) + new Random().NextDouble());
            request.Referer = (string)LookupString(12718);
            request.Headers.Add((string)LookupString(9648), Common.PublicConfig.Accept_Language);
            request.UserAgent = Common.PublicConfig.HTTP_UserAgent;
            if (loginCookie == "")
                request.CookieContainer = new CookieContainer();
            else
                request.Headers.Add((string)LookupString(12414), loginCookie);
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            try
            {
                Stream stream = response.GetResponseStream();
                // Image.FromStream needs its stream kept open for the image's lifetime. Copying
                // into a new Bitmap before the finally disposes the response keeps the returned
                // image usable.
                using (Image image = Image.FromStream(stream))
                {
                    refreshCookie(response.Cookies);
                    return new Bitmap(image);
                }
            }
            finally
            {
                if (response != null) response.Dispose();
            }
        }

        /// <summary>
        /// Returns a QR code for the login URL from the service, or null when the response status
        /// field differs from the expected value. As a side effect it stores auth_code for
        /// GetLoginInfoHeart. A missing key in the JSON throws KeyNotFoundException to the caller.
        /// </summary>
        public static Bitmap GetQrImage()
        {
            check_yqmCookie();
            string json = NewC.GET_HTTP(Common.PublicConfig.HttpProt + (string)LookupString(12792), "", false);
            Dictionary<string, object> result = JsonToDictionary.JsonToObject<Dictionary<string, object>>(json);
            if (result[(string)LookupString(3140)].ToString() != (string)LookupString(3156))
                return null;

            // The URL and auth_code both come from the same nested dictionary under the key
            // LookupString(2522).
            string url = ((Dictionary<string, object>)result[(string)LookupString(2522)])[(string)LookupString(12882)].ToString();
            auth_code = ((Dictionary<string, object>)result[(string)LookupString(2522)])[(string)LookupString(12892)].ToString();

            // High error-correction level. The out QrCode is used even though TryEncode's boolean
            // result is not checked.
            new QrEncoder(ErrorCorrectionLevel.H).TryEncode(url, out QrCode qrCode);
            MemoryStream stream = new MemoryStream();
            // Renders at a fixed 171-pixel size with a two-module quiet zone, black on white, as
            // PNG into memory.
            new GraphicsRenderer(new FixedCodeSize(171, QuietZoneModules.Two), Brushes.Black, Brushes.White)
                .WriteToStream(qrCode.Matrix, System.Drawing.Imaging.ImageFormat.Png, stream);
            // The MemoryStream is not disposed, because a Bitmap built from a stream reads from it
            // over its lifetime.
            return new Bitmap(stream);
        }

        /// <summary>
        /// Polls the QR login state with a POST carrying auth_code. If the status field equals
        /// LookupString(13518), it returns only the data field as text. Otherwise it appends the
        /// response header's cookies to loginCookie, saves them, and returns the whole body.
        /// </summary>
        public static string GetLoginInfoHeart()
        {
            if (string.IsNullOrEmpty(auth_code))
                return string.Empty;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Common.PublicConfig.HttpProt + (string)LookupString(12912));
            request.Method = (string)LookupString(9984);
            request.KeepAlive = true;
            request.Referer = (string)LookupString(13004);
            request.Accept = (string)LookupString(13116);
            request.ContentType = (string)LookupString(13212);
            request.UserAgent = Common.PublicConfig.HTTP_UserAgent;
            request.Headers.Add((string)LookupString(9648), Common.PublicConfig.Accept_Language);
            request.Headers.Add((string)LookupString(13282), (string)LookupString(13318));
            request.Headers.Add((string)LookupString(10764), loginCookie);

            // The body is auth_code wrapped between two looked-up fragments. With auth_code X, it
            // is prefix + X + suffix.
            byte[] bytes = Encoding.UTF8.GetBytes((string)LookupString(13350) + auth_code + (string)LookupString(13372));
            request.ContentLength = bytes.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }

            WebResponse response = request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            if (responseStream == null)
                throw new InvalidOperationException();

            using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                Dictionary<string, object> result = JsonToDictionary.JsonToObject<Dictionary<string, object>>(text);
                if (result[(string)LookupString(3140)].ToString() == (string)LookupString(13518))
                    return result[(string)LookupString(2522)].ToString();

                // Each segment of the header is split on ';' after a looked-up substring is
                // removed. A missing header makes the indexer return null, and Replace then throws
                // to the caller.
                string[] cookies = response.Headers[(string)LookupString(13532)]
                    .Replace((string)LookupString(13556), "").Split(new char[] { ';' });
                foreach (string item in cookies)
                {
                    try
                    {
                        // Only pair[0] and pair[1] are used. Example: "k=a=b" adds value "a". A
                        // segment without '=' throws at pair[1], and the empty catch skips it.
                        string[] pair = item.Split(new char[] { '=' });
                        string name = pair[0].Trim();
                        if (name == (string)LookupString(13574) || name == (string)LookupString(13590) || name == (string)LookupString(13608))
                            continue;
                        // Appends rather than replaces, with no check for duplicates, so each call
                        // that reaches here makes loginCookie longer.
                        loginCookie = string.Concat(new string[] { loginCookie, (string)LookupString(13620), pair[0].Trim(), (string)LookupString(4980), pair[1].Trim() });
                    }
                    catch
                    {
                    }
                }
                Common.PublicConfig.BilibiliCookie = loginCookie;
                UpdateCookie();
                return text;
            }
        }

        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Logs in with a user name, password and captcha code. Any exception, including network
        /// and parse failures, is caught and returns an empty string. A JSON reply with more than
        /// two entries returns a single field. Any other reply adds the response header cookies to
        /// loginCookie, saves them, and returns the body.
        /// </summary>
        public static string LoginBilibili(string UserName, string Password, string Code)
        {
            try
            {
                // ServicePointManager holds one callback for the whole process, so this also
                // governs every later HTTPS request made through it.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                // GetPublicKey must run before encryption, because the hash it returns is prefixed
                // to the password.
                string key = GetPublicKey(out string hash).Replace((string)LookupString(13628), "");
                // The plaintext is hash + password. Example: hash "h1" and password "pw" encrypt
                // "h1pw".
                Password = RSAFromPkcs8.EncryptData(hash + Password, key, (string)LookupString(13636));
                // The user name and the ciphertext are URL-encoded, while Code is inserted as
                // given.
                string body = string.Concat(new string[]
                {
                    (string)LookupString(13650), System.Web.HttpUtility.UrlEncode(UserName, Encoding.UTF8),
                    (string)LookupString(13664), System.Web.HttpUtility.UrlEncode(Password, Encoding.UTF8),
                    (string)LookupString(13678), Code
                });
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Common.PublicConfig.HttpProt + (string)LookupString(13754));
                if (Common.PublicConfig.Debug)
                    File.WriteAllText((string)LookupString(13826), body);

                // This request alone is sent as HTTP 1.0.
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = (string)LookupString(9984);
                request.KeepAlive = true;
                request.Referer = (string)LookupString(12718);
                request.Accept = (string)LookupString(13116);
                request.ContentType = (string)LookupString(13212);
                request.UserAgent = Common.PublicConfig.HTTP_UserAgent;
                request.Headers.Add((string)LookupString(9648), Common.PublicConfig.Accept_Language);
                request.Headers.Add((string)LookupString(13282), (string)LookupString(13318));
                request.Headers.Add((string)LookupString(10764), loginCookie);

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();
                if (responseStream == null)
                    throw new InvalidOperationException();

                using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    if (Common.PublicConfig.Debug)
                        File.WriteAllText((string)LookupString(13848), text);

                    Dictionary<string, object> result = JsonToDictionary.JsonToObject<Dictionary<string, object>>(text);
                    // Example: a reply with three keys returns the field at 276. One with two keys
                    // falls through to cookie harvesting.
                    if (result.Count > 2)
                    {
                        try
                        {
                            // If the nested dictionary or its key is missing, or the cast fails,
                            // the catch returns the top-level field of the same name.
                            return ((Dictionary<string, object>)result[(string)LookupString(13886)])[(string)LookupString(2504)].ToString();
                        }
                        catch
                        {
                            return result[(string)LookupString(2504)].ToString();
                        }
                    }

                    string[] cookies = response.Headers[(string)LookupString(13532)]
                        .Replace((string)LookupString(13556), "").Split(new char[] { ';' });
                    foreach (string item in cookies)
                    {
                        try
                        {
                            string[] pair = item.Split(new char[] { '=' });
                            if (pair[0].Trim() == (string)LookupString(13574))
                                continue;
                            if (pair[0].Trim() == (string)LookupString(13590))
                                continue;
                            if (pair[0].Trim() == (string)LookupString(13608))
                                continue;
                            // Same rules as the QR path: three names are skipped, segments without
                            // '=' are dropped, and only pair[1] is kept. Here a looked-up
                            // substring is also removed from each name.
                            loginCookie = string.Concat(new string[]
                            {
                                loginCookie, (string)LookupString(13620), pair[0].Trim().Replace((string)LookupString(13904), ""),
                                (string)LookupString(4980), pair[1].Trim()
                            });
                        }
                        catch
                        {
                        }
                    }
                    Common.PublicConfig.BilibiliCookie = loginCookie;
                    UpdateCookie();
                    return text;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Logs in with signed queries. The first POST returns a hash and a value that FetchText
        /// turns into the RSA key. The second POST sends the encrypted password and user name. Code
        /// 0 stores the returned cookies. Code -449 triggers one signed retry to another address.
        /// Returns the final response's code as text, or the exception message on any failure.
        /// </summary>
        public static string NewLoginBilibili(string UserName, string Password, string Code)
        {
            try
            {
                // The sign is computed over exactly the text before the sign parameter, so both
                // Concat calls must build identical strings.
                string query = string.Concat(new string[]
                {
                    (string)LookupString(13926), serviceQuery, (string)LookupString(13944), Code, (string)LookupString(388),
                    Sign(string.Concat((string)LookupString(13926), serviceQuery, (string)LookupString(13944), Code))
                });
                string text = NewC.POST_HTTP(Common.PublicConfig.HttpProt + (string)LookupString(13966), query, "", true);
                Dictionary<string, object> result = JsonToDictionary.JsonToObject<Dictionary<string, object>>(text);
                string hash = ((Dictionary<string, object>)result[(string)LookupString(2522)])[(string)LookupString(14054)].ToString();
                // The key is the raw text of a second POST made by FetchText. The first response
                // supplies only its input.
                string key = FetchText(((Dictionary<string, object>)result[(string)LookupString(2522)])[(string)LookupString(14066)].ToString());
                Password = EncryptPassword(hash, Password, key);
                query = string.Concat(new string[]
                {
                    (string)LookupString(13926), serviceQuery, (string)LookupString(13944), Code,
                    (string)LookupString(14076), UrlEncode(Password), (string)LookupString(14100), UrlEncode(UserName)
                });
                // Example: for query q, sign is the lowercase MD5 hex of q + salt, appended after
                // LookupString(388).
                string sign = Sign(query);
                query = query + (string)LookupString(388) + sign;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Common.PublicConfig.HttpProt + (string)LookupString(14124));
                if (Common.PublicConfig.Debug)
                    File.WriteAllText((string)LookupString(13826), query);
                request.Method = (string)LookupString(9984);
                request.ContentType = (string)LookupString(13212);
                request.Headers.Add((string)LookupString(10764), loginCookie);
                request.UserAgent = Common.PublicConfig.HTTP_UserAgentLogin;

                byte[] bytes = Encoding.UTF8.GetBytes(query);
                request.ContentLength = bytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                    if (Common.PublicConfig.Debug)
                        File.WriteAllText((string)LookupString(13848), text);

                    result = JsonToDictionary.JsonToObject<Dictionary<string, object>>(text);
                    Debug.WriteLine(result[(string)LookupString(2504)]);
                    object code = result[(string)LookupString(2504)];
                    // If the code is not a boxed int, neither case runs and the code is only
                    // returned as text.
                    if (code is int)
                    {
                        switch ((int)code)
                        {
                            case 0:
                            {
                                Dictionary<string, object> data = result[(string)LookupString(2522)] as Dictionary<string, object>;
                                Dictionary<string, object> cookieInfo = data[(string)LookupString(14216)] as Dictionary<string, object>;
                                ArrayList cookies = cookieInfo[(string)LookupString(14242)] as ArrayList;
                                // Concatenates one formatted entry per list item, in list order.
                                // For two items it gives format(item1) + format(item2). The
                                // entries replace BilibiliCookie, and loginCookie is not updated.
                                string cookie = cookies.Cast<Dictionary<string, object>>().Aggregate(string.Empty,
                                    (current, item) => current + string.Format((string)LookupString(15866), item[(string)LookupString(2544)], item[(string)LookupString(15886)]));
                                Common.PublicConfig.BilibiliCookie = cookie;
                                UpdateCookie();
                                break;
                            }
                            case -449:
                            {
                                if (Common.PublicConfig.Debug)
                                    Console.WriteLine((string)LookupString(14260));

                                HttpWebRequest retryRequest = (HttpWebRequest)WebRequest.Create(Common.PublicConfig.HttpProt + (string)LookupString(14296));
                                retryRequest.Method = (string)LookupString(9984);
                                retryRequest.ContentType = (string)LookupString(13212);
                                retryRequest.Headers.Add((string)LookupString(10764), loginCookie);
                                retryRequest.UserAgent = Common.PublicConfig.HTTP_UserAgentLogin;

                                // The retry query carries the current time as an integer from
                                // NewC.ConvertDateTimeInt and is signed like the others.
                                query = string.Format((string)LookupString(14388), new object[]
                                {
                                    serviceQuery, UrlEncode(Password), NewC.ConvertDateTimeInt(DateTime.Now), UrlEncode(UserName)
                                });
                                string retrySign = Sign(query);
                                query = query + (string)LookupString(388) + retrySign;

                                byte[] retryBytes = Encoding.UTF8.GetBytes(query);
                                retryRequest.ContentLength = retryBytes.Length;
                                using (Stream retryStream = retryRequest.GetRequestStream())
                                {
                                    retryStream.Write(retryBytes, 0, retryBytes.Length);
                                }

                                HttpWebResponse retryResponse = (HttpWebResponse)retryRequest.GetResponse();
                                using (StreamReader retryReader = new StreamReader(retryResponse.GetResponseStream(), Encoding.UTF8))
                                {
                                    text = retryReader.ReadToEnd();
                                    // result is replaced by the retry reply, so the returned code
                                    // is the retry's code, not -449.
                                    result = JsonToDictionary.JsonToObject<Dictionary<string, object>>(text);
                                    object retryCode = result[(string)LookupString(2504)];
                                    if (retryCode is int && (int)retryCode == 0)
                                    {
                                        Dictionary<string, object> data = result[(string)LookupString(2522)] as Dictionary<string, object>;
                                        Dictionary<string, object> cookieInfo = data[(string)LookupString(14216)] as Dictionary<string, object>;
                                        ArrayList cookies = cookieInfo[(string)LookupString(14242)] as ArrayList;
                                        string cookie = cookies.Cast<Dictionary<string, object>>().Aggregate(string.Empty,
                                            (current, item) => current + string.Format((string)LookupString(15866), item[(string)LookupString(2544)], item[(string)LookupString(15886)]));
                                        Common.PublicConfig.BilibiliCookie = cookie;
                                        UpdateCookie();
                                    }
                                }
                                break;
                            }
                        }
                    }

                    // The last response text is written next to the executable only in debug mode.
                    if (Common.PublicConfig.Debug)
                        File.WriteAllText(Application.StartupPath + (string)LookupString(14826), text, Encoding.UTF8);
                    return result[(string)LookupString(2504)].ToString();
                }
            }
            catch (Exception ex)
            {
                if (Common.PublicConfig.Debug)
                    MessageBox.Show(ex.ToString());
                // Error text is returned through the same channel as codes, so callers tell them
                // apart only by content.
                return ex.Message;
            }
        }

        /// <summary>
        /// Encodes one character at a time. Characters that HttpUtility.UrlEncode turns into
        /// percent escapes get uppercase hex, for example '/' becomes "%2F" and 'é' becomes
        /// "%C3%A9". Characters it leaves as one character, including a space, which it turns into
        /// '+', are appended as the original character.
        /// </summary>
        public static string UrlEncode(string str)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (System.Web.HttpUtility.UrlEncode(c.ToString()).Length > 1)
                    builder.Append(System.Web.HttpUtility.UrlEncode(c.ToString()).ToUpper());
                else
                    builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Posts the URL-encoded value under a looked-up prefix to a fixed address without HttpProt
        /// or loginCookie, and returns the response text unchanged.
        /// </summary>
        private static string FetchText(string key)
        {
            return NewC.POST_HTTP((string)LookupString(14852), (string)LookupString(14990) + System.Web.HttpUtility.UrlEncode(key), string.Empty, false);
        }

        /// <summary>
        /// Prefixes the hash to the password and RSA-encrypts the result with the given key and a
        /// looked-up third argument.
        /// </summary>
        private static string EncryptPassword(string hash, string password, string key)
        {
            return RSAFromPkcs8.EncryptData(hash + password, key, (string)LookupString(13636));
        }

        /// <summary>
        /// MD5 of the query followed by a fixed salt, forced to lowercase. The query must not
        /// already contain the sign parameter.
        /// </summary>
        private static string Sign(string query)
        {
            string salt = (string)LookupString(15168);
            return NewC.GetMd5(string.Concat(query, salt), false).ToLower();
        }

        /// <summary>
        /// Any failure to encrypt or write the file is swallowed, so a failed save does not change
        /// a login's result.
        /// </summary>
        private static void UpdateCookie()
        {
            try
            {
                string text = Common.Aes.Encrypt_AES(Common.PublicConfig.BilibiliCookie);
               File.WriteAllText(PublicConfig.BilibiliCookieFilePath, text);
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Runs before the first use of any member, so the request builders always see an empty
        /// loginCookie on the first call.
        /// </summary>
        static Login()
        {
            serviceQuery = (string)LookupString(15236);
            loginCookie = "";
            access_key = "";
            auth_code = "";
        }

        /// <summary>
        /// Every literal string in this class comes from BoxingHelpers.Boxer.OmYWONd1pn by number.
        /// Callers cast the result to string, so a number that does not yield a string throws
        /// InvalidCastException.
        /// </summary>
        internal static object LookupString(int o)
        {
            return BoxingHelpers.Boxer.OmYWONd1pn(o);
        }

        /// <summary>
        /// Each member from here on casts its object arguments to the expected type and makes a
        /// single call, so an argument of the wrong type throws InvalidCastException.
        /// </summary>
        internal static double NextRandomDouble(object o) => ((Random)o).NextDouble();

        internal static object ConcatThree(object o, object s, object w)
        {
            return string.Concat((string)o, (string)s, (string)w);
        }

        internal static object CreateWebRequest(object o)
        {
            return WebRequest.Create((string)o);
        }

        internal static object GetRequestHeaders(object o) => ((WebRequest)o).Headers;

        internal static void AddHeader(object o, object s, object w) => ((NameValueCollection)o).Add((string)s, (string)w);

        internal static object GetWebResponse(object o) => ((WebRequest)o).GetResponse();

        internal static object GetResponseStream(object o) => ((WebResponse)o).GetResponseStream();

        internal static object GetDefaultEncoding()
        {
            return Encoding.Default;
        }

        internal static object ReadToEnd(object o) => ((TextReader)o).ReadToEnd();

        internal static object GetResponseCookies(object o) => ((HttpWebResponse)o).Cookies;

        /// <summary>
        /// Goes through refreshCookie, so an empty collection leaves loginCookie unchanged.
        /// </summary>
        internal static void ProcessCookies(object o)
        {
            refreshCookie((CookieCollection)o);
        }

        internal static void DisposeObject(object o) => ((IDisposable)o).Dispose();

        internal static int GetCookieCount(object o) => ((CookieCollection)o).Count;

        internal static object GetCookieEnumerator(object o) => ((CookieCollection)o).GetEnumerator();

        internal static object GetCurrent(object o) => ((IEnumerator)o).Current;

        internal static object GetCookieName(object o) => ((System.Net.Cookie)o).Name;

        internal static bool StringEquals(object o, object s)
        {
            return (string)o == (string)s;
        }

        internal static object GetCookieValue(object o) => ((System.Net.Cookie)o).Value;

        internal static bool MoveNext(object o) => ((IEnumerator)o).MoveNext();

        internal static object ConcatFour(object o, object s, object w, object x)
        {
            return string.Concat((string)o, (string)s, (string)w, (string)x);
        }

        internal static object GetCommonString(object o, object s, object w, bool x, int y)
        {
            return NewC.GetString((string)o, (string)s, (string)w, x, y);
        }

        /// <summary>
        /// Runs the same session-seeding GET that the image methods run first.
        /// </summary>
        internal static void InitializeSession()
        {
           check_yqmCookie();
        }

        internal static void SetReferer(object o, object s) => ((HttpWebRequest)o).Referer = (string)s;

        internal static void SetUserAgent(object o, object s) => ((HttpWebRequest)o).UserAgent = (string)s;

        internal static void SetCookieContainer(object o, object s) => ((HttpWebRequest)o).CookieContainer = (CookieContainer)s;

        internal static object LoadImageFromStream(object o)
        {
            return Image.FromStream((Stream)o);
        }

        internal static object ConcatTwo(object o, object s)
        {
            return string.Concat((string)o, (string)s);
        }

        internal static object HttpGetText(object o, object s, bool w)
        {
            return NewC.GET_HTTP((string)o, (string)s, w);
        }

        internal static bool StringNotEquals(object o, object s)
        {
            return (string)o != (string)s;
        }

        internal static object GetBlackBrush()
        {
            return Brushes.Black;
        }

        internal static object GetWhiteBrush()
        {
            return Brushes.White;
        }

        internal static object GetQrMatrix(object o) => ((QrCode)o).Matrix;

        internal static object GetPngFormat()
        {
            return System.Drawing.Imaging.ImageFormat.Png;
        }

        internal static void WriteQrToStream(object o, object s, object w, object x) => ((GraphicsRenderer)o).WriteToStream((BitMatrix)s, (System.Drawing.Imaging.ImageFormat)w, (Stream)x);

        internal static void SetMethod(object o, object s) => ((WebRequest)o).Method = (string)s;

        internal static void SetKeepAlive(object o, bool s) => ((HttpWebRequest)o).KeepAlive = s;

        internal static void SetAccept(object o, object s) => ((HttpWebRequest)o).Accept = (string)s;

        internal static void SetContentType(object o, object s) => ((WebRequest)o).ContentType = (string)s;

        internal static object GetUtf8Encoding()
        {
            return Encoding.UTF8;
        }

        internal static object GetBytes(object o, object s) => ((Encoding)o).GetBytes((string)s);

        internal static void SetContentLength(object o, long s) => ((WebRequest)o).ContentLength = s;

        internal static object GetRequestStream(object o) => ((WebRequest)o).GetRequestStream();

        internal static void WriteBytes(object o, object s, int w, int x) => ((Stream)o).Write((byte[])s, w, x);

        internal static object GetResponseHeaders(object o) => ((WebResponse)o).Headers;

        internal static object GetHeaderValue(object o, object s) => ((NameValueCollection)o)[(string)s];

        internal static object ReplaceText(object o, object s, object w) => ((string)o).Replace((string)s, (string)w);

        internal static object SplitText(object o, object s) => ((string)o).Split((char[])s);

        internal static object TrimText(object o) => ((string)o).Trim();

        internal static object ConcatStringArray(object o)
        {
            return string.Concat((string[])o);
        }

        /// <summary>
        /// Sets the shared cookie without saving it. SaveCookies writes it to the file.
        /// </summary>
        internal static void SetBilibiliCookie(object o)
        {
            Common.PublicConfig.BilibiliCookie = (string)o;
        }

        internal static void SaveCookies()
        {
            UpdateCookie();
        }

        /// <summary>
        /// Replaces the process-wide certificate callback, in the same way LoginBilibili does.
        /// </summary>
        internal static void SetCertificateCallback(object o)
        {
            ServicePointManager.ServerCertificateValidationCallback = (System.Net.Security.RemoteCertificateValidationCallback)o;
        }

        internal static object EncryptWithPkcs8Key(object o, object s, object w)
        {
            return RSAFromPkcs8.EncryptData((string)o, (string)s, (string)w);
        }

        internal static object UrlEncodeWithEncoding(object o, object s)
        {
            return System.Web.HttpUtility.UrlEncode((string)o, (Encoding)s);
        }

        internal static void WriteAllText(object o, object s)
        {
            File.WriteAllText((string)o, (string)s);
        }

        internal static void SetProtocolVersion(object o, object s) => ((HttpWebRequest)o).ProtocolVersion = (Version)s;

        internal static int GetDictionaryCount(object o) => ((Dictionary<string, object>)o).Count;

        /// <summary>
        /// Applies Sign, so the result is the lowercase MD5 of the text plus the salt, not a plain
        /// MD5.
        /// </summary>
        internal static object ComputeMd5(object o)
        {
            return Sign((string)o);
        }

        internal static object PostHttpText(object o, object s, object w, bool x)
        {
            return NewC.POST_HTTP((string)o, (string)s, (string)w, x);
        }

        internal static object FetchTextByKey(object o)
        {
            return FetchText((string)o);
        }

        internal static object EncryptPasswordWithKey(object o, object s, object w)
        {
            return EncryptPassword((string)o, (string)s, (string)w);
        }

        /// <summary>
        /// Uses the uppercase-hex encoder, unlike UrlEncodeRaw, which calls HttpUtility.UrlEncode
        /// directly and keeps its lowercase hex.
        /// </summary>
        internal static object UrlEncodeValue(object o)
        {
            return UrlEncode((string)o);
        }

        internal static void LogDebug(object o)
        {
            Debug.WriteLine(o);
        }

        internal static void WriteConsoleLine(object o)
        {
            Console.WriteLine((string)o);
        }

        internal static DateTime GetNow()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Passes the time to NewC.ConvertDateTimeInt, the same conversion the -449 retry uses.
        /// </summary>
        internal static int ToUnixTime(DateTime o)
        {
            return NewC.ConvertDateTimeInt(o);
        }

        internal static object FormatString(object o, object s)
        {
            return string.Format((string)o, (object[])s);
        }

        internal static object GetStartupPath()
        {
            return Application.StartupPath;
        }

        internal static void WriteAllTextEncoded(object o, object s, object w)
        {
            File.WriteAllText((string)o, (string)s, (Encoding)w);
        }

        internal static DialogResult ShowMessage(object o)
        {
            return MessageBox.Show((string)o);
        }

        internal static object GetExceptionMessage(object o) => ((Exception)o).Message;

        internal static char GetCharAt(object o, int s) => ((string)o)[s];

        internal static object UrlEncodeRaw(object o)
        {
            return System.Web.HttpUtility.UrlEncode((string)o);
        }

        internal static int GetTextLength(object o) => ((string)o).Length;

        internal static object ToUpperText(object o) => ((string)o).ToUpper();

        internal static object AppendText(object o, object s) => ((StringBuilder)o).Append((string)s);

        internal static object AppendChar(object o, char s) => ((StringBuilder)o).Append(s);

        internal static object GetMd5Hash(object o, bool s)
        {
            return NewC.GetMd5((string)o, s);
        }

        internal static object ToLowerText(object o) => ((string)o).ToLower();

        internal static object GetBilibiliCookie()
        {
            return Common.PublicConfig.BilibiliCookie;
        }

        /// <summary>
        /// Uses the same AES helper that UpdateCookie applies before writing the cookie file.
        /// </summary>
        internal static object EncryptAes(object o)
        {
            return Common.Aes.Encrypt_AES((string)o);
        }
    }
}
