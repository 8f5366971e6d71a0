using System.Collections.Generic;

namespace Mode
{
    /// <summary>
    /// One video as parsed from its page or its API JSON.
    /// </summary>
    public class BiliVideo
    {
        public int Av;
        public string Title;
        public string Description;
        public string Up;
        public string UpSign;
        public string UpImage;
        public string Mid;
        public string Key;
        public string Img;
        public string Sort;
        public string SubSort;
        public string GraphVersion;
        public long BilibiliTime;
        public long AddTime;
        public long LastUpdateTime;
        public List<BiliPInfo> DownLoadData;
    }

    /// <summary>
    /// One part (P) of a video.
    /// </summary>
    public class BiliPInfo
    {
        public int Av;
        public int Cid;
        public int P;
        public string PName;
        public string Name;
        public string Provinces;
    }
}
