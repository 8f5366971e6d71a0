using System.Collections.Generic;

namespace Mode
{
    public enum DownType
    {
        视频
    }

    /// <summary>
    /// What a caller asks to download: one part, of which kind, and at which quality.
    /// </summary>
    public class JJDownInfo
    {
        public BiliPInfo Pinfo;
        public DownType Type;
        public bool Have1080P;
        public bool Is1080P;
    }

    /// <summary>
    /// The streams of one part, as the play-url API lists them.
    /// </summary>
    public class BiliDownInfo
    {
        public List<DownInfoDurl> Durls = new List<DownInfoDurl>();
        public bool IsMobile;
    }

    /// <summary>
    /// One stream: its main address, then its backups.
    /// </summary>
    public class DownInfoDurl
    {
        public List<string> Urls = new List<string>();
        public bool VideoAndAudio;
    }
}
