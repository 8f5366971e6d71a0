using System;
using System.Collections;
using System.Collections.Generic;
using Common;
using Mode;

namespace Dal
{
    /// <summary>
    /// Requests to bilibili's APIs.
    /// </summary>
    public static class Bilibili
    {
        /// <summary>
        /// The streams of one part from the play-url API: 1080P when is1080P, else 720P. Each stream
        /// lists its main address, then its backups. Durls is empty when the request fails.
        /// </summary>
        public static BiliDownInfo GetDownInfo(BiliPInfo pInfo, bool is1080P)
        {
            BiliDownInfo downInfo = new BiliDownInfo();
            string json = NewC.GET_HTTP(string.Format("{0}api.bilibili.com/x/player/playurl?avid={1}&cid={2}&qn={3}",
                PublicConfig.HttpProt, pInfo.Av, pInfo.Cid, is1080P ? 80 : 64), PublicConfig.BilibiliCookie, false);
            try
            {
                Dictionary<string, object> data = JsonToDictionary.JsonToObject<Dictionary<string, object>>(json)["data"] as Dictionary<string, object>;
                foreach (Dictionary<string, object> durl in (ArrayList)data["durl"])
                {
                    DownInfoDurl stream = new DownInfoDurl { VideoAndAudio = true };
                    stream.Urls.Add(durl["url"].ToString());
                    if (durl.ContainsKey("backup_url") && durl["backup_url"] is ArrayList backups)
                        foreach (object url in backups)
                            stream.Urls.Add(url.ToString());
                    downInfo.Durls.Add(stream);
                }
            }
            catch
            {
            }
            return downInfo;
        }

        /// <summary>
        /// The cid of an episode from its season's episode list, or 0 when it is not found.
        /// </summary>
        public static int GetAnimeCIDForAnimeIDAndEpisodeID(int animeId, int episodeId)
        {
            string json = NewC.GET_HTTP(PublicConfig.HttpProt + "api.bilibili.com/pgc/view/web/season?season_id=" + animeId, PublicConfig.BilibiliCookie, false);
            try
            {
                Dictionary<string, object> result = JsonToDictionary.JsonToObject<Dictionary<string, object>>(json)["result"] as Dictionary<string, object>;
                foreach (Dictionary<string, object> episode in (ArrayList)result["episodes"])
                {
                    if (Convert.ToInt32(episode["id"]) == episodeId)
                        return Convert.ToInt32(episode["cid"]);
                }
            }
            catch
            {
            }
            return 0;
        }
    }
}
