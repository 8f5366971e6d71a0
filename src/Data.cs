/*
 * Builds a Mode.BiliVideo record for one Av from either a JSON view response or an HTML page,
 * filling title, description, uploader fields, category and a list of per-part entries. ParseData
 * first makes its own request for the Av to read GraphVersion, and builds the part list only when
 * that value is empty: through GetApiDownLoadData for JSON input, or GetDownLoadData for HTML.
 * GetDownLoadData tries an embedded state JSON, then several regex patterns, and finally GetCid,
 * which may make further HTTP requests to resolve a Cid. Every marker, pattern, header and result
 * string comes from LookupString by integer key.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Common;
using System.Web;

namespace Dal
{
    public static class Data
    {
        /// <summary>
        /// ApiData selects how HtmlCode is read: true treats it as JSON for
        /// Mode.Bilibili.BiliVideoView, false as page markup searched with start and end markers.
        /// On the early-return paths only Av, GraphVersion, Title and an empty DownLoadData are
        /// set.
        /// </summary>
        public static Mode.BiliVideo ParseData(string HtmlCode, int Av, bool ApiData = false)
        {
            Mode.BiliVideo bilibiliData = new Mode.BiliVideo();
            bilibiliData.Av = Av;
            // This request runs before either branch, so every call costs one HTTP round trip even
            // when the result is later discarded.
            string graphHtml = Common.NewC.GET_HTTP(LookupString(6740) + Av.ToString(), Common.PublicConfig.BilibiliCookie, false);
            bilibiliData.GraphVersion = Common.NewC.GetString(graphHtml, LookupString(6844), LookupString(950), false, 0);
            if (ApiData)
            {
                bilibiliData.DownLoadData = new List<Mode.BiliPInfo>();
                Mode.Bilibili.BiliVideoView videoView = Common.JsonToDictionary.JsonToObject<Mode.Bilibili.BiliVideoView>(HtmlCode);
                if (HtmlCode.Contains(LookupString(6620)))
                {
                    // The message depends on whether a cookie is configured: an empty
                    // BilibiliCookie gives LookupString(6934), otherwise LookupString(6880).
                    bilibiliData.Title = Common.PublicConfig.BilibiliCookie == "" ? LookupString(6934) : LookupString(6880);
                    return bilibiliData;
                }
                if (HtmlCode.Contains(LookupString(6602)) || HtmlCode.Contains(LookupString(6988)))
                {
                    bilibiliData.Title = LookupString(7006);
                    return bilibiliData;
                }
                #region 获取标题
                bilibiliData.Title = HttpUtility.HtmlDecode(videoView.Title);
                bilibiliData.Title = Common.NewC.FormatFileName(bilibiliData.Title);
                // Pattern 7036 is also stripped from the description and UpSign, so any change to
                // it affects all three fields.
                bilibiliData.Title = Regex.Replace(bilibiliData.Title, LookupString(7036), "");
                // A decode failure is ignored and the title keeps its value from the regex step.
                try
                {
                    bilibiliData.Title = HttpUtility.HtmlDecode(bilibiliData.Title);
                }
                catch
                {
                }
                #endregion
                #region 获取简介
                bilibiliData.Description = HttpUtility.HtmlDecode(videoView.Description);
                bilibiliData.Description = Regex.Replace(bilibiliData.Description, LookupString(7036), "");
                #endregion
                bilibiliData.Up = HttpUtility.HtmlDecode(videoView.Author);
                bilibiliData.UpImage = videoView.Face;
                // Both timestamps take the current time, and BilibiliTime is not set in this
                // branch.
                bilibiliData.AddTime = Common.NewC.ConvertDateTimeInt(DateTime.Now);
                bilibiliData.LastUpdateTime = Common.NewC.ConvertDateTimeInt(DateTime.Now);
                bilibiliData.Img = videoView.Pic.ToString();
                bilibiliData.SubSort = videoView.TypeName;
                // The parent category is derived from TypeName, so an unknown sub-category yields
                // the default from GetSortBySubSort.
                bilibiliData.Sort = GetSortBySubSort(bilibiliData.SubSort);
                #region 获取分P数据
                // When GraphVersion is non-empty, DownLoadData stays the empty list created above.
                if (bilibiliData.GraphVersion == "")
                {
                    bilibiliData.DownLoadData = GetApiDownLoadData(videoView, bilibiliData);
                }
                #endregion
                return bilibiliData;
            }
            // Any configured substring in the page counts as a login-required response and is
            // handled like the JSON branch's first check.
            if (Common.PublicConfig.NeedLoginKeys.Any(HtmlCode.Contains))
            {
                bilibiliData.Title = Common.PublicConfig.BilibiliCookie == "" ? LookupString(6934) : LookupString(6880);
                bilibiliData.DownLoadData = new List<Mode.BiliPInfo>();
                return bilibiliData;
            }
            // The whole response becomes the exception message, so the caller receives it instead
            // of a record.
            if (HtmlCode.StartsWith(LookupString(8174)))
            {
                throw new Exception(HtmlCode);
            }
            #region 获取标题
            bilibiliData.Title = Common.NewC.GetString(HtmlCode, LookupString(8200), LookupString(8218), false, 0);
            if (bilibiliData.Title == "") bilibiliData.Title = Common.NewC.GetString(HtmlCode, LookupString(8238), LookupString(8218), false, 0);
            // An empty start marker is passed together with one of two end markers;
            // LookupString(8298) is chosen only when the title contains it, otherwise
            // LookupString(8304).
            bilibiliData.Title = Common.NewC.GetString(bilibiliData.Title, "", bilibiliData.Title.Contains(LookupString(8298)) ? LookupString(8298) : LookupString(8304), false, 0);
            bilibiliData.Title = bilibiliData.Title.Replace(LookupString(8310), LookupString(8316)).Replace(LookupString(8322), LookupString(8328)).Replace(LookupString(8334), LookupString(8340)).Trim();
            bilibiliData.Title = Regex.Replace(bilibiliData.Title, LookupString(7036), "");
            try
            {
                bilibiliData.Title = HttpUtility.HtmlDecode(bilibiliData.Title);
            }
            catch
            {
            }
            // Here FormatFileName runs after decoding, while the JSON branch runs it before the
            // regex and the second decode.
            bilibiliData.Title = Common.NewC.FormatFileName(bilibiliData.Title);
            #endregion
            #region 获取简介
            bilibiliData.Description = Common.NewC.GetString(HtmlCode, LookupString(8346), LookupString(8406), false, 0);
            bilibiliData.Description = Regex.Replace(bilibiliData.Description, LookupString(7036), "");
            #endregion
            bilibiliData.UpSign = Common.NewC.GetString(HtmlCode, LookupString(8416), LookupString(8470), false, 0);
            bilibiliData.UpSign = Regex.Replace(bilibiliData.UpSign, LookupString(7036), "");
            bilibiliData.Key = Common.NewC.GetString(HtmlCode, LookupString(8486), LookupString(8540), false, 0);
            bilibiliData.Up = Common.NewC.GetString(HtmlCode, LookupString(8552), LookupString(8406), false, 0);
            // Mid stays at its earlier value if extraction throws. A non-numeric Mid then makes
            // Convert.ToInt64 fail at the later check, which clears UpSign and UpImage.
            try
            {
                bilibiliData.Mid = Common.NewC.GetString(HtmlCode, LookupString(8602), LookupString(950), false, 0);
            }
            catch
            {
            }
            // An Up containing LookupString(8618) is cleared first, so it then falls through to
            // the default name on the next line.
            if (bilibiliData.Up.Contains(LookupString(8618))) bilibiliData.Up = "";
            if (bilibiliData.Up == string.Empty) bilibiliData.Up = LookupString(8642);
            try
            {
                // A missing or non-numeric value makes Convert.ToInt64 throw, and the current time
                // is used instead.
                bilibiliData.BilibiliTime = Convert.ToInt64(Common.NewC.GetString(HtmlCode, LookupString(8650), LookupString(950), false, 0));
            }
            catch
            {
                bilibiliData.BilibiliTime = Common.NewC.ConvertDateTimeInt(DateTime.Now);
            }
            bilibiliData.LastUpdateTime = Common.NewC.ConvertDateTimeInt(DateTime.Now);
            // Match 0 is skipped. With exactly two matches Sort is set, then index 2 throws, so
            // SubSort keeps its earlier value; with one match or none, neither field changes.
            MatchCollection sortMatches = Regex.Matches(HtmlCode, LookupString(8670));
            try
            {
                bilibiliData.Sort = sortMatches[1].Groups[1].ToString();
                bilibiliData.SubSort = sortMatches[2].Groups[1].ToString();
            }
            catch
            {
            }
            try
            {
                // A Mid that parses to zero or less skips the avatar lookup and leaves UpSign and
                // UpImage untouched.
                if (Convert.ToInt64(bilibiliData.Mid) > 0)
                {
                    GetUpImage(ref bilibiliData);
                }
            }
            catch
            {
                bilibiliData.UpSign = "";
                bilibiliData.UpImage = "";
            }
            // The extracted image address has LookupString(8764) replaced by LookupString(8780)
            // before it is stored.
            bilibiliData.Img = Common.NewC.GetString(HtmlCode, LookupString(8740), LookupString(8756), false, 0).Replace(LookupString(8764), LookupString(8780));
            #region 获取分P数据
            if (bilibiliData.GraphVersion == "")
            {
                // GetDownLoadData reads videoInfo.Title for each part, so the title must already
                // be final at this point.
                bilibiliData.DownLoadData = GetDownLoadData(HtmlCode, bilibiliData);
            }
            #endregion
            return bilibiliData;
        }

        /// <summary>
        /// Compares SubSort by exact string equality against each group in order, and the first
        /// group that matches decides the result. For example, a SubSort equal to
        /// LookupString(7444) returns LookupString(8092). Null or unmatched input gives
        /// LookupString(8166).
        /// </summary>
        private static string GetSortBySubSort(string SubSort)
        {
            if (SubSort != null)
            {
                if (IsAnyOf(SubSort, 7060, 7078, 7096, 7112, 7128, 7140, 7160, 7180)) return LookupString(8068);
                if (IsAnyOf(SubSort, 7188, 7200, 7212, 7220, 7232, 7244, 7252)) return LookupString(8076);
                if (IsAnyOf(SubSort, 7270, 7278, 7290, 7320, 7350, 7376, 7384, 7398, 7410, 7432)) return LookupString(8084);
                if (IsAnyOf(SubSort, 7444, 7462, 7470, 7484)) return LookupString(8092);
                if (IsAnyOf(SubSort, 7496, 7508, 7520, 7532, 7544, 7552, 7566, 7580, 7594)) return LookupString(8100);
                if (IsAnyOf(SubSort, 7604, 7614, 7630, 7646, 7662, 7678, 7686, 7694, 7702)) return LookupString(8108);
                if (IsAnyOf(SubSort, 7710, 7718, 7726, 7736, 7746, 7754, 7762)) return LookupString(8116);
                if (IsAnyOf(SubSort, 7770, 7778, 7786, 7796)) return LookupString(8124);
                if (IsAnyOf(SubSort, 7814, 7828, 7842, 7854, 7866, 7890)) return LookupString(8132);
                if (IsAnyOf(SubSort, 7902, 7914, 7926, 7938, 7950, 7958, 7970)) return LookupString(8140);
                if (IsAnyOf(SubSort, 7978, 7990, 8002, 8016, 8030)) return LookupString(8148);
                if (IsAnyOf(SubSort, 8044, 8052, 8060)) return LookupString(8158);
            }
            return LookupString(8166);
        }

        /// <summary>
        /// Calls LookupString once per key until one matches; an empty key list returns false.
        /// </summary>
        private static bool IsAnyOf(string value, params int[] keys)
        {
            return keys.Any(key => value == LookupString(key));
        }

        /// <summary>
        /// A missing key yields an empty string rather than null, so a caller using "as" with
        /// another type gets null either way.
        /// </summary>
        private static object GetValueOrEmpty(Dictionary<string, object> dictionary, string key)
        {
            return dictionary.ContainsKey(key) ? dictionary[key] : string.Empty;
        }

        /// <summary>
        /// Posts the form body LookupString(9996) plus Mid to the configured protocol prefix plus
        /// LookupString(9898), and copies Data.Face from the JSON reply into UpImage through the
        /// ref parameter. Any failure, including a reply without Data, is swallowed and UpImage
        /// keeps its prior value.
        /// </summary>
        public static void GetUpImage(ref Mode.BiliVideo VideoInfo)
        {
            try
            {
                using (WebClient MyWeb = new WebClient())
                {
                    MyWeb.Encoding = Encoding.UTF8;
                    MyWeb.Headers.Set(LookupString(9648), Common.PublicConfig.Accept_Language);
                    MyWeb.Headers.Set(LookupString(9682), LookupString(9710));
                    MyWeb.Headers.Set(LookupString(9810), LookupString(9828));
                    string temp = MyWeb.UploadString(Common.PublicConfig.HttpProt + LookupString(9898), LookupString(9984), LookupString(9996) + VideoInfo.Mid);
                    Mode.Bilibili.BiliUpInfo UpInfo = Common.JsonToDictionary.JsonToObject<Mode.Bilibili.BiliUpInfo>(temp);
                    VideoInfo.UpImage = UpInfo.Data.Face;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns cid unchanged unless temp holds both keys. Otherwise it takes the looked-up
        /// value; if that is 0, the first part's Cid; if that is still 0, the original. Example:
        /// cid 5, lookup 0 and no parts returns 5. Conversion errors on the two values are not
        /// caught here.
        /// </summary>
        public static int FormatCID(int cid,Mode.BiliVideo videoInfo, Dictionary<string, object> temp)
        {
            int oldCID = cid;
            if (!temp.ContainsKey(LookupString(10008)) || !temp.ContainsKey(LookupString(4510))) return cid;
            cid = Bilibili.GetAnimeCIDForAnimeIDAndEpisodeID(Convert.ToInt32(temp[LookupString(10008)]), Convert.ToInt32(temp[LookupString(4510)]));
            if (cid == 0 && videoInfo.DownLoadData.Count > 0)
            {
                cid = videoInfo.DownLoadData[0].Cid;
            }
            if (cid == 0) cid = oldCID;
            return cid;
        }

        /// <summary>
        /// Every string constant in this class is obtained here by integer key, and the same key
        /// always maps to the same call.
        /// </summary>
        internal static string LookupString(int index)
        {
            return BoxingHelpers.Boxer.OmYWONd1pn(index);
        }

        #region 获取DownLoadData
        /// <summary>
        /// Produces one entry per value in videoView.List, in the list's enumeration order. PName
        /// uses format LookupString(4574) with Page and then Part.
        /// </summary>
        private static List<Mode.BiliPInfo> GetApiDownLoadData(Mode.Bilibili.BiliVideoView videoView, Mode.BiliVideo videoInfo)
        {
            return videoView.List.Select(entry => entry.Value).Select(item => new Mode.BiliPInfo()
            {
                Av = videoInfo.Av,
                Cid = Convert.ToInt32(item.CID),
                PName = string.Format(LookupString(4574), item.Page, item.Part),
                Name = videoInfo.Title,
                Provinces = Common.NewC.GetProvinces(videoInfo.Title),
                P = item.Page
            }).ToList();
        }

        static List<Mode.BiliPInfo> GetDownLoadData(string HtmlCode, Mode.BiliVideo videoInfo)
        {
            List<Mode.BiliPInfo> pages = new List<Mode.BiliPInfo>();
            // LookupString(8850) is appended even when extraction returns nothing, so a result
            // equal to that suffix alone means no state was found.
            string initialStateJson = Common.NewC.GetString(HtmlCode, LookupString(8786), LookupString(8840), false, 0) + LookupString(8850);
            Mode.Bilibili.BiliHtmlInitialState initialState = null;
            if (initialStateJson != LookupString(8850))
            {
                initialState = Common.JsonToDictionary.JsonToObject<Mode.Bilibili.BiliHtmlInitialState>(initialStateJson);
            }
            if (initialState?.VideoData != null)
            {
                // When VideoData is present, only its pages are returned and the regex paths never
                // run.
                pages.AddRange(initialState.VideoData.Pages.Select(page => new Mode.BiliPInfo()
                {
                    Av = videoInfo.Av,
                    Cid = Convert.ToInt32(page.CID),
                    PName = page.Page.ToString() + LookupString(15848) + page.Part,
                    Name = videoInfo.Title,
                    Provinces = Common.NewC.GetProvinces(videoInfo.Title),
                    P = page.Page
                }));
                return pages;
            }
            // Without VideoData, the same JSON is read as a dictionary. Without an initial state or
            // an episode list, no episode parts are added and the regex branches below run.
            Dictionary<string, object> stateData = initialState == null ? new Dictionary<string, object>() : Common.JsonToDictionary.JsonToObject<Dictionary<string, object>>(initialStateJson);
            // Episode entries are added first, and any regex results below are appended after them
            // rather than replacing them.
            ArrayList episodes = GetValueOrEmpty(stateData, LookupString(8856)) as ArrayList;
            if (episodes != null) pages.AddRange(episodes.Cast<Dictionary<string, object>>().Select(episode => new Mode.BiliPInfo()
            {
                Av = videoInfo.Av,
                Cid = Convert.ToInt32(episode[LookupString(4616)]),
                PName = episode[LookupString(15854)]?.ToString() + LookupString(15848) + episode[LookupString(4548)]?.ToString(),
                Name = videoInfo.Title,
                Provinces = Common.NewC.GetProvinces(videoInfo.Title),
                P = Convert.ToInt32(episode[LookupString(15854)])
            }));
            // Select runs lazily inside AddRange, so pageIndex numbers P as 1, 2, 3 in match
            // order.
            MatchCollection matches = Regex.Matches(HtmlCode, LookupString(8872));
            if (matches.Count > 0)
            {
                int pageIndex = 1;
                pages.AddRange(matches.Cast<Match>().Select(match => new Mode.BiliPInfo()
                {
                    Av = videoInfo.Av,
                    Cid = Convert.ToInt32(match.Groups[2].Value),
                    PName = HttpUtility.HtmlDecode(match.Groups[1].Value),
                    Name = videoInfo.Title,
                    Provinces = Common.NewC.GetProvinces(videoInfo.Title),
                    P = pageIndex++
                }));
                return pages;
            }
            // In the initializer PName is built before P, so both see the same pageIndex. The
            // first match gets the format with 1 and P 1, then pageIndex becomes 2.
            matches = Regex.Matches(HtmlCode, LookupString(9018));
            if (matches.Count > 0)
            {
                int pageIndex = 1;
                pages.AddRange(matches.Cast<Match>().Select(match => new Mode.BiliPInfo()
                {
                    Av = videoInfo.Av,
                    Cid = Convert.ToInt32(match.Groups[3].Value),
                    PName = HttpUtility.HtmlDecode(string.Format(LookupString(4574), pageIndex, Common.NewC.ToGB2312(match.Groups[2].Value))),
                    Name = videoInfo.Title,
                    Provinces = Common.NewC.GetProvinces(videoInfo.Title),
                    P = pageIndex++
                }));
                return pages;
            }
            // No match means a single part whose Cid comes from the page itself and whose P is 1.
            matches = Regex.Matches(HtmlCode, LookupString(9108));
            if (matches.Count == 0)
            {
                int cid = GetCid(HtmlCode, videoInfo.Av, out string pName);
                pages.Add(new Mode.BiliPInfo() { Av = videoInfo.Av, Cid = cid, PName = pName, Name = videoInfo.Title, Provinces = Common.NewC.GetProvinces(videoInfo.Title), P = 1 });
            }
            else
            {
                int num = 1;
                foreach (Match match in matches)
                {
                    int cid = GetCid(LookupString(9184) + match.Groups[1].Value, videoInfo.Av, out string pName);
                    // When GetCid finds no name, the second group, converted with ToGB2312,
                    // becomes PName.
                    pages.Add(new Mode.BiliPInfo() { Av = videoInfo.Av, Cid = cid, PName = pName == "" ? Common.NewC.ToGB2312(match.Groups[2].Value) : pName, Name = videoInfo.Title, Provinces = Common.NewC.GetProvinces(videoInfo.Title), P = num++ });
                }
            }
            return pages;
        }

        #endregion

        #region 获取Cid
        /// <summary>
        /// Resolves a Cid in steps and stops at the first non-zero result: a direct marker, then
        /// three lowercase marker pairs, then a redirect lookup followed by two requests. Any
        /// exception returns the Cid and PName found so far, which may be 0 and empty.
        /// </summary>
        static int GetCid(string HtmlCode, int Av, out string PName)
        {
            int Cid = 0;
            PName = "";
            try
            {
                try
                {
                    // An empty or non-numeric extraction makes Convert.ToInt32 throw, and Cid
                    // stays 0.
                    Cid = Convert.ToInt32(Common.NewC.GetString(HtmlCode, LookupString(9234), "", false, 0));
                }
                catch
                {
                }
                if (Cid > 0)
                {
                    return Cid;
                }
                // Input starting with LookupString(9248) is fetched with GET_HTTP, and the
                // response replaces it for the marker searches below.
                if (HtmlCode.StartsWith(LookupString(9248)))
                {
                    HtmlCode = Common.NewC.GET_HTTP(HtmlCode, Common.PublicConfig.BilibiliCookie, false);
                }
                // The text is lowercased before each search, so these markers must be written in
                // lowercase; a failed TryParse leaves Cid at 0 for the next attempt.
                int.TryParse(Common.NewC.GetString(HtmlCode.ToLower(), LookupString(9260), LookupString(1372), false, 0), out Cid);
                if (Cid == 0) int.TryParse(Common.NewC.GetString(HtmlCode.ToLower(), LookupString(9272), LookupString(950), false, 0), out Cid);
                if (Cid == 0) int.TryParse(Common.NewC.GetString(HtmlCode.ToLower(), LookupString(9288), LookupString(4716), false, 0), out Cid);
                if (Cid == 0)
                {
                    // An empty result from Get302Url skips both requests and leaves Cid at 0.
                    string viewData = Common.NewC.Get302Url(string.Format(LookupString(9302), Common.PublicConfig.HttpProt, Av));
                    if (viewData != "")
                    {
                        string Bvid = Common.NewC.GetString(viewData, LookupString(9376), "", false, 0);
                        string pageData = Common.NewC.GET_HTTP(Common.PublicConfig.HttpProt + LookupString(9382) + Bvid + LookupString(9466), "", false);
                        Dictionary<string, object> Parsing = Common.JsonToDictionary.JsonToObject<Dictionary<string, object>>(pageData);
                        // PName is set before the second request, so a failure in that request
                        // still returns the name along with a Cid of 0.
                        PName = ((Dictionary<string, object>)((Dictionary<string, object>)Parsing[LookupString(3872)])[LookupString(9480)])[LookupString(9512)].ToString();
                        PName = HttpUtility.HtmlDecode(PName);
                        pageData = Common.NewC.POST_HTTP(Common.PublicConfig.HttpProt + LookupString(9534), LookupString(9622) + Bvid, "", false);
                        Parsing = Common.JsonToDictionary.JsonToObject<Dictionary<string, object>>(pageData);
                        Cid = Convert.ToInt32(((Dictionary<string, object>)Parsing[LookupString(3872)])[LookupString(4616)]);
                    }
                }
            }
            catch { }
            return Cid;
        }
        #endregion

    }
}
