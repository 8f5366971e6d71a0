using System.Collections.Generic;

namespace Mode.Bilibili
{
    /// <summary>
    /// A video's view API JSON; JsonToDictionary binds its camel-case names to these properties.
    /// </summary>
    public class BiliVideoView
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string Face { get; set; }
        public string Pic { get; set; }
        public string TypeName { get; set; }
        public Dictionary<string, BiliVideoPage> List { get; set; }
    }

    public class BiliVideoPage
    {
        public long CID { get; set; }
        public int Page { get; set; }
        public string Part { get; set; }
    }

    /// <summary>
    /// The uploader API JSON.
    /// </summary>
    public class BiliUpInfo
    {
        public BiliUpInfoData Data { get; set; }
    }

    public class BiliUpInfoData
    {
        public string Face { get; set; }
    }

    /// <summary>
    /// The initial state JSON embedded in a video page.
    /// </summary>
    public class BiliHtmlInitialState
    {
        public BiliHtmlVideoData VideoData { get; set; }
    }

    public class BiliHtmlVideoData
    {
        public List<BiliVideoPage> Pages { get; set; }
    }
}
