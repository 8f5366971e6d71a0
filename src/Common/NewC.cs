using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Mode;

namespace Common
{
    /// <summary>
    /// HTTP, text, time and file helpers.
    /// </summary>
    public static class NewC
    {
        /// <summary>
        /// GETs url with the cookie and returns the body, or an empty string when the request fails.
        /// isApp sends the app's user agent (PublicConfig.HTTP_UserAgentLogin).
        /// </summary>
        public static string GET_HTTP(string url, string cookie, bool isApp)
        {
            return Request(url, "GET", null, cookie, isApp);
        }

        /// <summary>
        /// POSTs the form data to url; as GET_HTTP otherwise.
        /// </summary>
        public static string POST_HTTP(string url, string postData, string cookie, bool isApp)
        {
            return Request(url, "POST", postData, cookie, isApp);
        }

        private static string Request(string url, string method, string postData, string cookie, bool isApp)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = 15000;
                request.UserAgent = isApp ? PublicConfig.HTTP_UserAgentLogin : PublicConfig.HTTP_UserAgent;
                request.Headers.Add("Accept-Language", PublicConfig.Accept_Language);
                if (!string.IsNullOrEmpty(cookie))
                    request.Headers.Add("Cookie", cookie);
                if (postData != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(postData);
                    request.ContentType = "application/x-www-form-urlencoded";
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The address that url redirects to, or an empty string when it does not redirect or fails.
        /// </summary>
        public static string Get302Url(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.AllowAutoRedirect = false;
                request.UserAgent = PublicConfig.HTTP_UserAgent;
                using (WebResponse response = request.GetResponse())
                    return response.Headers["Location"] ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// The text between the first start marker at or after startIndex and the next end marker,
        /// with both markers when withMarkers is set. An empty start marker starts at startIndex, an
        /// empty end marker runs to the end; a marker that is not found gives an empty string.
        /// </summary>
        public static string GetString(string text, string start, string end, bool withMarkers, int startIndex)
        {
            int begin = text.IndexOf(start, startIndex, StringComparison.Ordinal);
            if (begin < 0) return "";
            int from = begin + start.Length;
            int to = end == "" ? text.Length : text.IndexOf(end, from, StringComparison.Ordinal);
            if (to < 0) return "";
            return withMarkers ? text.Substring(begin, to + end.Length - begin) : text.Substring(from, to - from);
        }

        /// <summary>
        /// Replaces the characters that Windows does not allow in a file name.
        /// </summary>
        public static string FormatFileName(string name)
        {
            return Regex.Replace(name, @"[\\/:*?""<>|\r\n\t]", "_").Trim();
        }

        /// <summary>
        /// The region note of a title, such as "仅限港澳台地区" in its brackets, or an empty string.
        /// </summary>
        public static string GetProvinces(string title)
        {
            return Regex.Match(title ?? "", @"[（(]([^（()）]*地[区區])[）)]").Groups[1].Value;
        }

        /// <summary>
        /// Turns \uXXXX escapes into the characters that they stand for.
        /// </summary>
        public static string ToGB2312(string text)
        {
            return Regex.Replace(text, @"\\u([0-9a-fA-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public static int ConvertDateTimeInt(DateTime time)
        {
            return (int)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// The MD5 of the UTF-8 text as upper-case hex: 32 characters, or the middle 16 when short16.
        /// </summary>
        public static string GetMd5(string text, bool short16)
        {
            using (MD5 md5 = MD5.Create())
            {
                string hex = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
                return short16 ? hex.Substring(8, 16) : hex;
            }
        }

        /// <summary>
        /// Creates the folder of a file path when it is missing.
        /// </summary>
        public static void CheckDownloadDir(string filePath)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Free bytes on the drive or mount that holds the path.
        /// </summary>
        public static long GetHardDiskFreeSpace(string path)
        {
            string full = Path.GetFullPath(path);
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && full.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First().AvailableFreeSpace;
        }

        /// <summary>
        /// Path without extension under which the parts of one video part are downloaded.
        /// </summary>
        public static string GetTempFilePath(BiliPInfo pInfo)
        {
            return Path.Combine(Path.GetTempPath(), string.Format("av{0}_{1}", pInfo.Av, pInfo.Cid));
        }
    }
}
