using System;
using System.IO;
using Common;
using Dal.bi;
using Mode;
using Xunit;

namespace Dal.Tests
{
    [Collection("stand-in")]
    public class UserTests : IDisposable
    {
        private readonly string cookieFile = Path.Combine(Path.GetTempPath(), "dal-tests-cookie-" + Guid.NewGuid().ToString("N"));

        public UserTests(StandIn standIn)
        {
            // Bob's SESSDATA value matches the cookie that the first test saves, so that cookie
            // resolves to this profile.
            standIn.AddAccount("bob", "{\"SESSDATA\":\"bob%2C1\",\"mid\":2002,\"uname\":\"bob\",\"face\":\"http://i0.hdslb.com/bob.jpg\",\"point\":7,"
                + "\"level_info\":{\"current_level\":4,\"current_min\":4500,\"current_exp\":5000,\"next_exp\":10800},\"vipType\":2,\"vipStatus\":1}");
            standIn.AddAccount("carol", "{\"SESSDATA\":\"carol\",\"mid\":3493088510000000,\"uname\":\"carol\",\"face\":\"\",\"point\":0,"
                + "\"level_info\":{\"current_level\":1,\"current_min\":0,\"current_exp\":0,\"next_exp\":1},\"vipType\":0,\"vipStatus\":0}");
            PublicConfig.BilibiliCookieFilePath = cookieFile;
            // Points login at this instance's own cookie file and clears any cookie left by an
            // earlier test, so only what the test writes counts.
            PublicConfig.BilibiliCookie = "";
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so this is fine for tests that
            // never write the file.
            File.Delete(cookieFile);
        }

        [Fact]
        public void SavedCookieGivesTheAccountsProfile()
        {
            File.WriteAllText(cookieFile, Aes.Encrypt_AES("SESSDATA=bob%2C1; bili_jct=x"));
            // Starts false, so the assertion at the end shows the lookup itself set the flag.
            PublicConfig.BilibiliIsLogin = false;

            User user = new User();
            Assert.True(user.IsLogin);
            BiliUserInfo info = user.GetUserInfo();

            Assert.Equal(2002, info.Mid);
            Assert.Equal("bob", info.UName);
            Assert.Equal("http://i0.hdslb.com/bob.jpg", info.Face);
            Assert.Equal(7, info.Scores);
            Assert.Equal(4, info.Level_Info_Current_Level);
            Assert.Equal(4500, info.Level_Info_Current_Min);
            Assert.Equal(5000, info.Level_Info_Current_EXP);
            Assert.Equal(10800, info.Level_Info_Next_EXP);
            Assert.Equal(2, info.VipType);
            Assert.Equal(1, info.VipStatus);
            Assert.True(PublicConfig.BilibiliIsLogin);

            // A user id past the 32-bit range.
            info = user.GetUserInfo("SESSDATA=carol");
            // Carol's mid of 3493088510000000 only compares equal if it was parsed into a 64-bit
            // value.
            Assert.Equal(3493088510000000, info.Mid);
            Assert.Equal("carol", info.UName);
        }

        [Fact]
        public void UnknownCookieOrNoSavedFileIsNotLoggedIn()
        {
            User user = new User();
            // No cookie file exists yet, so the new User is not logged in.
            Assert.False(user.IsLogin);

            File.WriteAllText(cookieFile, Aes.Encrypt_AES("SESSDATA=bob%2C1"));
            user = new User();
            // The flag is set to true first, so the last assertion shows that the failed lookup
            // cleared it.
            PublicConfig.BilibiliIsLogin = true;
            BiliUserInfo info = user.GetUserInfo("SESSDATA=unknown");

            // An unknown session still returns an object, carrying a placeholder name instead of
            // an account's.
            Assert.Equal("未登录用户", info.UName);
            Assert.False(user.IsLogin);
            Assert.False(PublicConfig.BilibiliIsLogin);
        }
    }
}
