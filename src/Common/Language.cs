using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Messages shown to the user, by key.
    /// </summary>
    public static class Language
    {
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "RInsufficient", "磁盘空间不足，下载失败" }
        };

        public static string GetMsg(string key)
        {
            string msg;
            return Messages.TryGetValue(key, out msg) ? msg : key;
        }
    }
}
