using System;
using System.IO;
using System.Net;
using System.Threading;
using Common;
using Mode;
using Xunit;

namespace Dal.Tests
{
    [Collection("stand-in")]
    public class MulitThreadDownloadTests : IDisposable
    {
        private const int Av = 170001;
        private readonly StandIn standIn;
        /// <summary>
        /// Each instance gets a fresh folder, so files saved by one test never satisfy another.
        /// Dispose removes the folder if a download created it.
        /// </summary>
        private readonly string saveDir = Path.Combine(Path.GetTempPath(), "dal-tests-save-" + Guid.NewGuid().ToString("N"));

        public MulitThreadDownloadTests(StandIn standIn)
        {
            this.standIn = standIn;
            // xUnit builds a new instance for each test, so this resets the static values that
            // earlier tests changed, such as the thread count and the speed limit.
            PublicConfig.MaxDownThreadNum = 3;
            PublicConfig.DLength = 0.1;
            PublicConfig.NewMaxSpeed = 0;
            PublicConfig.MaxDownloadErrorNum = 0;
        }

        public void Dispose()
        {
            if (Directory.Exists(saveDir)) Directory.Delete(saveDir, true);
        }

        private MulitThreadDownload Download(int cid, string savePath)
        {
            MulitThreadDownload download = new MulitThreadDownload(savePath, new JJDownInfo { Pinfo = new BiliPInfo { Av = Av, Cid = cid, P = 1 }, Type = DownType.视频 });
            download.Start();
            // Polls every 200 ms for at most 60 seconds. On timeout it returns with neither flag
            // set, so the caller's assert fails and shows errorMsg.
            DateTime deadline = DateTime.Now.AddSeconds(60);
            while (!download.isComplete && !download.isError && DateTime.Now < deadline)
                Thread.Sleep(200);
            return download;
        }

        [Fact]
        public void DownloadsWithSeveralThreadsThroughTheStandIn()
        {
            string source = standIn.AddVideo(Av, 11001, 1000003);
            string savePath = Path.Combine(saveDir, "a.flv");

            MulitThreadDownload download = Download(11001, savePath);

            Assert.True(download.isComplete, download.errorMsg);
            // Progress is a percentage, and it must reach exactly 100 once the download is
            // complete.
            Assert.Equal(100f, download.Progress);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(savePath));
        }

        [Fact]
        public void PartsOfOneByteMoreThanABlockKeepTheirLastByte()
        {
            // Three parts of 104858 bytes each, one more than a 0.1 MB block.
            string source = standIn.AddVideo(Av, 11005, 3 * 104858);
            string savePath = Path.Combine(saveDir, "edge.flv");

            // With three threads, the 314574-byte file splits into the three parts named above, so
            // each part ends one byte past a block.
            MulitThreadDownload download = Download(11005, savePath);

            Assert.True(download.isComplete, download.errorMsg);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(savePath));
        }

        [Fact]
        public void DownloadsOneThreadAndSpeedLimitedFilesOfSeveralBlocks()
        {
            string source = standIn.AddVideo(Av, 11002, 350000);
            // Set after the constructor's value of 3, so this 350000-byte stream is fetched in
            // several blocks by a single thread.
            PublicConfig.MaxDownThreadNum = 1;
            MulitThreadDownload oneThread = Download(11002, Path.Combine(saveDir, "one.flv"));
            Assert.True(oneThread.isComplete, oneThread.errorMsg);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(saveDir, "one.flv")));

            source = standIn.AddVideo(Av, 11003, 600000);
            PublicConfig.MaxDownThreadNum = 2;
            PublicConfig.NewMaxSpeed = 0.2f;
            MulitThreadDownload limited = Download(11003, Path.Combine(saveDir, "limited.flv"));
            Assert.True(limited.isComplete, limited.errorMsg);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(saveDir, "limited.flv")));
        }

        [Fact]
        public void DownloadsFromTheBackupWhenTheFirstMirrorIsDown()
        {
            string source = standIn.AddVideo(Av, 11006, 300000);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new FirstMirrorDown(proxy);
            try
            {
                MulitThreadDownload download = Download(11006, Path.Combine(saveDir, "backup.flv"));
                Assert.True(download.isComplete, download.errorMsg);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(saveDir, "backup.flv")));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void AFailedBlockFailsThePartAndPausesTheDownload()
        {
            standIn.AddVideo(Av, 11007, 900000);
            // A folder where the first block of part 0 is to be written makes that block fail.
            string blockFile = NewC.GetTempFilePath(new BiliPInfo { Av = Av, Cid = 11007 }) + ".0_0-104856.tmp";
            Directory.CreateDirectory(blockFile);
            try
            {
                MulitThreadDownload download = Download(11007, Path.Combine(saveDir, "failed.flv"));
                Assert.True(download.isError);
                Assert.Equal("分块下载失败,请重试", download.errorMsg);
                // The pause follows the error asynchronously, so this waits up to 5 seconds for it
                // instead of checking at once.
                Assert.True(SpinWait.SpinUntil(() => download.isPause, 5000));
            }
            finally
            {
                // Removes the blocking folder so it does not stay behind in the temp path and fail
                // later downloads of this cid.
                Directory.Delete(blockFile);
            }
        }

        /// <summary>
        /// Sends the requests for the main CDN host, the first mirror, to a closed port.
        /// </summary>
        private sealed class FirstMirrorDown : IWebProxy
        {
            private readonly IWebProxy standIn;
            private readonly Uri closedPort;

            public FirstMirrorDown(IWebProxy standIn)
            {
                this.standIn = standIn;
                // The port is free when probed, so a connection to it is refused, as from a mirror
                // that is down.
                closedPort = new Uri("http://127.0.0.1:" + StandIn.FreePort());
            }

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                return destination.Host.StartsWith("upos-") ? closedPort : standIn.GetProxy(destination);
            }

            public bool IsBypassed(Uri host)
            {
                // Returning false sends every request through GetProxy, so no host skips the
                // check.
                return false;
            }
        }

        [Fact]
        public void UnknownCidFailsAndCompleteFileIsKept()
        {
            MulitThreadDownload unknown = Download(11999, Path.Combine(saveDir, "none.flv"));
            Assert.True(unknown.isError);
            Assert.Equal("下载地址的数量为0，下载失败", unknown.errorMsg);

            standIn.AddVideo(Av, 11004, 200000);
            string savePath = Path.Combine(saveDir, "done.flv");
            Directory.CreateDirectory(saveDir);
            // The file already holds 200000 bytes, the stream's size, but as zeros. The final
            // check then shows the download completed without overwriting it.
            File.WriteAllBytes(savePath, new byte[200000]);
            MulitThreadDownload existing = Download(11004, savePath);
            Assert.True(existing.isComplete);
            Assert.Equal(new byte[200000], File.ReadAllBytes(savePath));
        }
    }
}
