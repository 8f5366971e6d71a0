// The caller's part, and nothing more: av2bv, bv2av, download and user.
using System;
using System.Threading;
using Common;
using Dal;
using Dal.bi;
using Mode;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // "http://" when bilibili is reached through the stand-in (README).
            PublicConfig.HttpProt = Environment.GetEnvironmentVariable("HTTP_PROT") ?? PublicConfig.HttpProt;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "av2bv" when args.Length == 2:
                    Console.WriteLine(ABConvert.ToBVString(args[1]));
                    return 0;
                case "bv2av" when args.Length == 2:
                    Console.WriteLine(ABConvert.ToAVString(args[1]));
                    return 0;
                case "download" when args.Length == 4:
                    return Download(int.Parse(args[1]), int.Parse(args[2]), args[3]);
                case "user" when args.Length <= 2:
                    User user = new User();
                    Console.WriteLine("IsLogin: " + user.IsLogin);
                    BiliUserInfo info = user.GetUserInfo(args.Length == 2 ? args[1] : "");
                    Console.WriteLine("Mid: {0}\nUName: {1}\nFace: {2}\nScores: {3}\nLevel: {4} ({5}/{6}, from {7})\nVipType: {8}\nVipStatus: {9}",
                        info.Mid, info.UName, info.Face, info.Scores, info.Level_Info_Current_Level, info.Level_Info_Current_EXP,
                        info.Level_Info_Next_EXP, info.Level_Info_Current_Min, info.VipType, info.VipStatus);
                    return 0;
            }
            Console.Error.WriteLine("usage: Example.exe av2bv <number> | bv2av <BV id> | download <av> <cid> <file> | user [cookie]");
            return 2;
        }

        private static int Download(int av, int cid, string file)
        {
            JJDownInfo downInfo = new JJDownInfo { Pinfo = new BiliPInfo { Av = av, Cid = cid, P = 1 }, Type = DownType.视频 };
            MulitThreadDownload download = new MulitThreadDownload(file, downInfo);
            download.Start();
            while (!download.isComplete && !download.isError)
            {
                Thread.Sleep(1000);
                Console.WriteLine("{0:F1}% {1}", download.Progress, download.moreMsg);
            }
            Console.WriteLine(download.isComplete ? "saved: " + file : "error: " + download.errorMsg);
            return download.isComplete ? 0 : 1;
        }
    }
}
