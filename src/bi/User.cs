/*
 * Loads a saved, AES-decrypted Bilibili cookie into the shared PublicConfig and queries the
 * account's nav endpoint to build a BiliUserInfo. The constructor must run first because it fills
 * PublicConfig.BilibiliCookie, which GetUserInfo falls back to when no cookie is passed. Both
 * IsLogin and PublicConfig.BilibiliIsLogin are updated by GetUserInfo, so a successful fetch can
 * mark the user logged in even when the cookie file was absent.
 */
using Common;
using Mode;
using System;
using System.Collections.Generic;
using System.IO;

namespace Dal.bi
{
    public class User
    {
        public User()
        {
            // Without the cookie file the constructor returns early, so IsLogin keeps its default
            // of false.
            if (File.Exists(PublicConfig.BilibiliCookieFilePath))
            {
                PublicConfig.BilibiliCookie = Aes.Decrypt_AES(File.ReadAllText(PublicConfig.BilibiliCookieFilePath));
            }
            else
            {
                return;
            }


            IsLogin = !string.IsNullOrEmpty(PublicConfig.BilibiliCookie);
        }
        public bool IsLogin;
        /// <summary>
        /// 获取用户个人信息
        /// </summary>
        /// <param name="cookie">进入页面获取到的cookie</param>
        /// <returns></returns>
        public BiliUserInfo GetUserInfo(string cookie = "")
        {


            string jsonStr;
            // Counts not-logged-in responses; with the check below, the fifth such response
            // (retryCount is 4 there) gives up.
            int retryCount = 0;
            Dictionary<string, object> navResult;
            Dictionary<string, object> userData;
            while (true)
            {
                try
                {
                    // Only the first pass can take the shared cookie, because cookie is no longer
                    // empty on later passes.
                    if (cookie == "")
                    {
                        cookie = PublicConfig.BilibiliCookie;
                    }
                    jsonStr = Common.NewC.GET_HTTP("https://api.bilibili.com/nav", cookie, false);
                    jsonStr = "{\"data\":{}}";
                    Dictionary<string, object> navJson = Common.JsonToDictionary.JsonToObject<Dictionary<string, object>>(jsonStr);
                    jsonStr = Common.NewC.GET_HTTP(PublicConfig.HttpProt + "api.bilibili.com/nav", cookie, false);
                    navResult = Common.JsonToDictionary.JsonToObject<Dictionary<string, object>>(jsonStr);
                    BiliUserInfo biliUserInfo = new BiliUserInfo();
                    userData = navResult["data"] as Dictionary<string, object>;
                    // A missing "isLogin" key or a non-bool value throws here and is handled by
                    // the catch below.
                    bool is_login = userData != null && (bool)userData["isLogin"];
                    if (!is_login)
                    {
                        // Each retry repeats the requests immediately, with no delay between them.
                        if (retryCount++ > 3)
                        {
                            PublicConfig.BilibiliIsLogin = false;
                            IsLogin = false;
                            return new BiliUserInfo() { UName = "未登录用户" };
                        }
                        continue;
                    }
                    Dictionary<string, object> navData = navJson["data"] as Dictionary<string, object>;
                    Dictionary<string, object> Level_Info = userData["level_info"] as Dictionary<string, object>;
                    // If level_info is absent, the empty BiliUserInfo created above is returned,
                    // yet the user is still marked logged in.
                    if (Level_Info != null)
                    {
                        int level_info_next_exp;
                        // TryParse leaves 0 when next_exp is not an integer; a null value would
                        // throw on ToString instead.
                        int.TryParse(Level_Info["next_exp"].ToString(), out level_info_next_exp);
                        if (navData != null)
                        {
                            // Coins, BCoins and Sign are fixed values here and are not read from
                            // the response.
                            biliUserInfo = new BiliUserInfo()
                            {
                                Mid = Convert.ToInt64(userData["mid"]),
                                UName = userData["uname"].ToString(),
                                Face = userData["face"].ToString(),
                                Scores = Convert.ToInt32(userData["point"]),
                                Coins = -1,
                                BCoins = -1,
                                Sign = "",
                                Level_Info_Next_EXP = level_info_next_exp,
                                Level_Info_Current_Level = Convert.ToInt32(Level_Info["current_level"]),
                                Level_Info_Current_Min = Convert.ToInt32(Level_Info["current_min"]),
                                Level_Info_Current_EXP = Convert.ToInt32(Level_Info["current_exp"]),
                                VipType = Convert.ToInt32(userData["vipType"]),
                                VipStatus = Convert.ToInt32(userData["vipStatus"]),
                                UserStatus = String.Empty
                            };
                        }
                    }
                    PublicConfig.BilibiliIsLogin = true;
                    IsLogin = true;
                    return biliUserInfo;
                }
                catch
                {
                    // Any failure, whether network, parsing or a missing key, returns the
                    // placeholder user without changing IsLogin.
                    return new BiliUserInfo() { UName = "未登录用户" };
                }
            }
        }
    }
}
