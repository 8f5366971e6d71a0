/*
 * Downloads one file by splitting it into byte ranges, each fetched on its own thread in block
 * files and then joined back together. Start launches MainTask on a background thread. MainTask
 * resolves working URLs through GetDurlList, which also learns fileSize from the first URL that
 * answers, then picks a thread count, checks for a finished file and for free disk space, and
 * starts one DownloadPart thread per range. Each part fetches its blocks through DownloadSegment
 * with Range requests, merges them into a part temp file and calls PartFinished, and the last part
 * to finish merges every part file into savePath. Status flags, fileSize and allDownloadSize are
 * public fields written by these threads and read by callers; StopAll closes open streams, aborts
 * part threads and sets isExit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Common;
using Mode;
using RestSharp;
using Method = RestSharp.Method;

namespace Dal
{
    public class MulitThreadDownload
    {
        public bool isPause; //下载暂停
        public bool isMerge = false; //合并了文件
        public bool isError; //下载错误,重试
        public bool isComplete; //判断是否下载完成
        public bool isExit; //判断是否关闭

        /// <summary>
        /// Each writer adds bytes here as they are written, and a restarted block attempt subtracts
        /// its earlier bytes; Progress reads it.
        /// </summary>
        public long allDownloadSize; //以下载完成的大小
        public long fileSize; //文件总大小

        public float Progress
        {
            // Returns 0 while either size is 0, which also keeps the division off a zero fileSize.
            // Example: 250 of 1000 bytes gives 25.
            get { return fileSize != 0 && allDownloadSize != 0 ? allDownloadSize/(float) fileSize*100 : 0; }
        }

        /// <summary>
        /// Selects which Durls entry GetDurlList takes its URLs from.
        /// </summary>
        public readonly int partIndex; 
        public string errorMsg = string.Empty;
        public string moreMsg = string.Empty;


        private readonly Random random = new Random();
        private readonly JJDownInfo DownInfo = new JJDownInfo();
        private readonly string savePath;
        private readonly string LogPath;
        private readonly List<string> downTempFiles = new List<string>(); //记录分块文件地址
        private readonly List<Thread> Tasks = new List<Thread>();
        /// <summary>
        /// The last non-empty filtered URL list. GetDurlList falls back to it when a fresh probe
        /// finds no working URL, or when it throws.
        /// </summary>
        private List<string> DownUrls = new List<string>(); //下载地址

        /// <summary>
        /// Set in MainTask before any part starts; PartFinished compares finishedCount against it.
        /// </summary>
        private int threadCount = 0; //线程量
        private int finishedCount = 0; //完成数
        private readonly object Lock = new object(); //线程锁
        /// <summary>
        /// ResetSpeedCounter sets this to 0 every second, and writers wait in 100 ms steps while it
        /// is above 358400.
        /// </summary>
        private long downloadSize; //下载大小
        /// <summary>
        /// Taken from the latest download info; chooses the user agent and whether a Referer header
        /// is sent.
        /// </summary>
        private bool isMobile = false; //是否使用移动端地址
        /// <summary>
        /// Guarded by locking the list itself, because part threads add to it while StopAll may be
        /// closing its streams.
        /// </summary>
        private readonly List<FileStream> Files = new List<FileStream>(); //记录正在下载的文件


        public MulitThreadDownload(string _savePath, JJDownInfo DInfo, int _partIndex = 0)
        {
            partIndex = _partIndex;
            DownInfo = DInfo;
            savePath = _savePath;
            // One log file per target, named after the file name of savePath and placed under
            // PublicConfig.LogDir.
            LogPath = PublicConfig.LogDir + "MThreadD_" + new FileInfo(_savePath).Name + ".log";
            // Process-wide setting that lets many part threads hold connections to the same host
            // at once instead of queueing.
            ServicePointManager.DefaultConnectionLimit = 1024;
        }

        /// <summary>
        /// Writes the timestamp, the message on the next line, then a blank line; any failure to
        /// write the log is ignored.
        /// </summary>
        private void Log(string o)
        {
            try
            {
                File.AppendAllText(LogPath, string.Format("{0}{2}{1}{2}{2}", DateTime.Now, o, Environment.NewLine));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns at once. Both threads are background threads, so callers poll the public flags
        /// to learn the outcome.
        /// </summary>
        public void Start()
        {
            Log("开始下载文件:" + savePath);

            var taskResetSpeedCounter = new Thread(ResetSpeedCounter);
            taskResetSpeedCounter.IsBackground = true;
            taskResetSpeedCounter.Start();

            var taskMainTask = new Thread(MainTask);
            taskMainTask.IsBackground = true;
            taskMainTask.Start();
        }

        private void StopAll()
        {
            try
            {
                // Closing the streams first makes a pending fs.Write in a ResponseWriter throw,
                // which ends that attempt.
                lock (Files)
                {
                    foreach (var item in Files)
                    {
                        try
                        {
                            item.Close();
                        }
                        catch
                        {
                        }
                    }
                }
                // A part thread that calls this is not aborted: it goes on to set isPause and
                // return.
                foreach (var item in Tasks)
                {
                    try
                    {
                        if (item != Thread.CurrentThread) item.Abort();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs in finally, so isExit is set even if closing or aborting throws.
                isExit = true;
            }
        }

        /// <summary>
        /// Writes straight into WebHeaderCollection's non-public inner collection through
        /// reflection, so the header is set without going through the collection's own setters.
        /// Does nothing if that property or its value is not found.
        /// </summary>
        private static void SetHeader(object headers, string name, string value)
        {
            PropertyInfo prop = typeof(WebHeaderCollection).GetProperty("InnerCollection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (prop != null)
            {
                var val = prop.GetValue(headers, null) as NameValueCollection;//得到默认的Header
                if (val != null)
                {
                    val[name] = value;
                }
            }
        }

        /// <summary>
        /// This runs on a background thread until the download completes or fails, or the
        /// application-wide exit flag is set. It zeroes the per-second byte counter used to
        /// throttle writers.
        /// </summary>
        private void ResetSpeedCounter()
        {
            while (!PublicVar.IsExit && !isComplete && !isError)
            {
                try
                {
                    Thread.Sleep(1000);
                    downloadSize = 0;
                }
                catch
                {
                }
            }
        }

        private void MainTask()
        {
            #region 文件下载

            // Reset so that FilterUrl takes the length from the first URL that responds.
            fileSize = 0;
            var downUrls = GetDurlList();
            var urlList = new StringBuilder();
            foreach (var url in downUrls)
            {
                urlList.Append(url + Environment.NewLine);
            }
            Log("URLList:" + urlList);

            var fileInfo = new FileInfo(savePath);
            threadCount = fileSize > PublicConfig.BigFileLength
                ? PublicConfig.BigFileMaxDownThreadNum
                : PublicConfig.MaxDownThreadNum; //大文件使用更多的下载线程

            // A file of exactly the expected length counts as finished; its content is not
            // checked.
            if (fileInfo.Exists && fileInfo.Length == fileSize)
            {
                //如果文件存在且下载完成
                allDownloadSize = fileSize;
                Thread.Sleep(1100);
                isComplete = true;
                isExit = true;
                Log("文件已存在,无需下载");
                return;
            }

            if (downUrls.Count == 0)
            {
                errorMsg = "下载地址的数量为0，下载失败";
                isError = true;
                StopAll();
                isPause = true;
                Log("下载地址的数量为0，下载失败");
                return;
            }

            // Compares the free space with the whole file size.
            if (NewC.GetHardDiskFreeSpace(savePath) < fileSize)
            {
                errorMsg = Language.GetMsg("RInsufficient");
                isError = true;
                StopAll();
                Log(errorMsg);
                isPause = true;
                return;
            }

            Log(string.Format("线程:{0}", threadCount));

            #region 文件分片

            // The temp path comes from Pinfo, so part and block file names stay the same from run
            // to run. DownloadSegment relies on this to skip blocks that are already on disk.
            var tempPath = NewC.GetTempFilePath(DownInfo.Pinfo);
            for (var i = 0; i < threadCount; i++)
            {
                string destFilePath = string.Format("{0}.{1}.temp", tempPath, i);
                downTempFiles.Add(destFilePath);
                // Each part gets fileSize/threadCount bytes. Example: fileSize 1000, threadCount 3 gives
                // partSize 333 and remainder 1, so parts are 0-332, 333-665 and 666-1000.
                var partSize = fileSize/threadCount; //分块大小
                var remainder = fileSize%threadCount;

                var partRange = new List<long> {i*partSize};

                #region 分片下载文件

                var isLastPart = i == threadCount - 1;
               
                if (!isLastPart)
                {
                    partRange.Add(i*partSize + partSize - 1);
                }
                else
                {
                    // The last part also takes the remainder. Its end offset is
                    // partSize*threadCount+remainder, which equals fileSize, one past the last byte
                    // index. Other parts end on an inclusive index.
                    partRange.Add(i*partSize + partSize + remainder);
                }
            
                long[] range =
                {
                    partRange[0], partRange[1]
                };
                Log(string.Format("Begin:{0},end:{1}", partRange[0], partRange[1]));
                #endregion

                // Each thread gets object[] {part file path, range}, which DownloadPart unpacks.
                // Starts are one second apart.
                var task = new Thread(DownloadPart);
                task.IsBackground = true;
                Tasks.Add(task);
                task.Start(new object[] {destFilePath, range});
                Thread.Sleep(1000);
            }

            #endregion

            #endregion
        }

        private void DownloadPart(object param)
        {
            var destFilePath = (param as object[])[0] as string;
            var range = (param as object[])[1] as long[];
            // Range end minus start. For an inclusive range of 0-332 this is 332.
            var length = range[1] - range[0];
            var left = length;
            // DLength is in megabytes. Example: 2 gives 2097152 bytes.
            var blockSize = (long) (PublicConfig.DLength*1024d*1024d);
            var blockFiles = new List<string>();

            while (left > 0)
            {
                // Checked before each block. Calling StopAll here also closes the other parts'
                // streams and aborts their threads.
                if (isPause)
                {
                    StopAll();
                    return;
                }

                // Blocks are taken from the start of the range in blockSize steps. The last block,
                // the one that left fits in, ends at range[1]. Example: range 0-332 with blockSize
                // 100 gives 0-99, 100-199, 200-299 and 300-332; range 0-300 gives 0-99, 100-199
                // and 200-300.
                var blockEnd = length - left + blockSize + range[0] - 1;
                if (left <= blockSize)
                {
                    blockEnd = range[1];
                }
                long[] blockRange =
                {
                    length - left + range[0], blockEnd
                };
                // On the last block left can drop below zero, which ends the loop.
                left -= blockSize;

                // Example: part file "x.0.temp" and block 0-99 give "x.0_0-99.tmp". The range in
                // the name is what lets a later run reuse the block.
                var blockFile = string.Format("{0}_{1}-{2}.tmp", destFilePath.Replace(".temp", ""), blockRange[0], blockRange[1]);
                blockFiles.Add(blockFile);

                // The URL list is fetched and probed again for every block.
                if (!DownloadSegment(GetDurlList(), blockFile, blockRange))
                {
                    errorMsg = "分块下载失败,请重试";
                    // isError is only set when the stop is not a pause, so a user pause is not
                    // reported as a failure.
                    if (!isPause)
                    {
                        isError = true;
                    }
                    StopAll();
                    isPause = true;
                    Log(destFilePath + " 下载失败");
                    return;
                }
            }

            // Block files were listed in ascending offset order, so concatenating them rebuilds
            // the part in order.
            FileCombineHelper(destFilePath, blockFiles);
            PartFinished(destFilePath);
        }

        /// <summary>
        /// Sends a GET to each URL with 10 s timeouts and keeps, in the given order, those whose
        /// Content-Length equals fileSize. URLs that fail or time out are skipped silently.
        /// </summary>
        private void FilterUrl(List<string> tempUrl, List<string> downUrls)
        {
            foreach (var tmpUrl in tempUrl)
            {
                try
                {
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(tmpUrl);
                    httpWebRequest.Timeout = 10000;
                    httpWebRequest.ReadWriteTimeout = 10000;
                    if (isMobile)
                    {
                        httpWebRequest.UserAgent = PublicConfig.HTTP_UserAgentMobile;
                    }
                    else
                    {
                        httpWebRequest.UserAgent = PublicConfig.HTTP_UserAgent;
                        httpWebRequest.Referer = string.Format("http://www.bilibili.com/video/av{0}", DownInfo.Pinfo.Av);
                    }
                    HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                    // The first successful response defines fileSize when it is still 0, so that
                    // URL always passes the check below.
                    if (fileSize == 0)
                    {
                        fileSize = httpWebResponse.ContentLength;
                    }
                    if (httpWebResponse.ContentLength == fileSize)
                    {
                        downUrls.Add(tmpUrl);
                    }
                    // Aborts after the headers arrive so the body is not downloaded.
                    httpWebRequest.Abort();
                    httpWebResponse.Close();
                }
                catch
                {
                }
            }

        }
     

        /// <summary>
        /// Returns the probed URLs for partIndex. Without any, it waits 5 s and tries again, and
        /// any exception returns the last good list.
        /// </summary>
        private List<string> GetDurlList()
        {
            try
            {
                int checkCount = 0;
                List<string> tmpUrls;

                while (true)
                {
                    BiliDownInfo downInfo = null;

                    // checkCount is declared outside the outer loop, so the info fetch is tried at
                    // most 10 times for the whole call, with a one-second wait after each empty
                    // answer.
                    while ((downInfo == null || downInfo.Durls.Count == 0) && checkCount++ < 10)
                    {
                        downInfo = Bilibili.GetDownInfo(DownInfo.Pinfo, DownInfo.Have1080P && DownInfo.Is1080P);
                        isMobile = downInfo.IsMobile;
                        // For a video type whose first entry is flagged VideoAndAudio and which
                        // has several entries, only the last entry is kept.
                        if (DownInfo.Type == DownType.视频 && downInfo.Durls.Count > 1 && downInfo.Durls[0].VideoAndAudio)
                        {
                            var max = downInfo.Durls[downInfo.Durls.Count - 1];
                            downInfo.Durls = new List<DownInfoDurl>();
                            downInfo.Durls.Add(max);
                        }
                        if (downInfo.Durls.Count == 0)
                        {
                            Thread.Sleep(1000);
                        }
                    }

                    var orderedUrls = new List<string>();
                    tmpUrls = new List<string>();

                    var mcdnUrls = new List<string>();
                    foreach (var url in downInfo.Durls[partIndex].Urls)
                    {
                        // Hosts containing ".mcdn.bilivideo." are moved to the end, so other hosts
                        // are probed and used first.
                        if (new Uri(url).Host.ToLower().Contains(".mcdn.bilivideo."))
                        {
                            mcdnUrls.Add(url);
                        }
                        else
                        orderedUrls.Add(url);

                    }

                    orderedUrls.AddRange(mcdnUrls);
                    FilterUrl(orderedUrls, tmpUrls);

                    // A probe that finds nothing falls back to the previous good list, and a probe
                    // that finds URLs replaces it.
                    if (tmpUrls.Count == 0)
                    {
                        tmpUrls = DownUrls;
                    }
                    else
                    {
                        DownUrls = tmpUrls;
                    }

                    if (tmpUrls.Count != 0)
                    {
                        break;
                    }

                    Thread.Sleep(5000);
                }

                System.Diagnostics.Debug.WriteLine("URL ：" + tmpUrls[0]);
                return tmpUrls;
            }
            catch
            {
                return DownUrls;
            }
        }

        /// <summary>
        /// Returns true once the block file holds the expected bytes, and false if there are no
        /// URLs, on a pause, or after too many failed attempts.
        /// </summary>
        private bool DownloadSegment(List<string> urls, string destFilePath, long[] range)
        {
            try
            {
                NewC.CheckDownloadDir(destFilePath);
                if (urls.Count == 0)
                {
                    Log("下载地址的数量为0，下载失败");
                    return false;
                }
                if (isPause) return false;

                long length = range[1] - range[0];
                long writtenBytes = 0;
                int errorCount = 0;
                while (writtenBytes < length)
                {
                    // Removes the bytes counted by the previous attempt before retrying, so
                    // progress is not counted twice.
                    allDownloadSize -= writtenBytes;
                    writtenBytes = 0;

                    var fi = new FileInfo(destFilePath);
                    // An existing file of length+1 bytes is the full inclusive range. Example:
                    // range 0-99 gives length 99, and a 100-byte file is reused.
                    if (fi.Exists && fi.Length == length + 1)
                    {
                        allDownloadSize += fi.Length;
                        Log(destFilePath + " 已存在,跳过下载");
                        return true;
                    }

                    // FileMode.Create truncates any partial file from an earlier attempt.
                    var fs = new FileStream(destFilePath, FileMode.Create);
                    lock (Files)
                    {
                        Files.Add(fs);
                    }

                    // Always uses the first URL; failures rotate the list below, so the next
                    // attempt uses the next URL.
                    var client = new RestClient(urls[0]) {ReadWriteTimeout = 15000, Timeout = 15000};
                    var request = new RestRequest(Method.GET);
                    request.AddHeader("Cookie", PublicConfig.BilibiliCookie);
                    if (isMobile)
                    {
                        client.UserAgent = PublicConfig.HTTP_UserAgentMobile;
                    }
                    else
                    {
                        client.UserAgent = PublicConfig.HTTP_UserAgent;
                        request.AddHeader("Referer", string.Format("http://www.bilibili.com/video/av{0}", DownInfo.Pinfo.Av));
                    }
                    // Every block asks for its own byte range, with one thread as with several.
                    request.AddHeader("Range", string.Format("bytes={0}-{1}", range[0], range[1]));
                    // Streams the body in 10 KB chunks straight into the block file instead of
                    // buffering the whole response.
                    request.ResponseWriter = responseStream =>
                    {
                        const int bufferLength = 10240; //缓冲
                        var buffer = new byte[bufferLength];
                        var n = responseStream.Read(buffer, 0, bufferLength);
                        while (n > 0)
                        {
                            // Returning here leaves the attempt short, and the pause check after
                            // Execute then ends it.
                            if (isPause) return;
                            // The global limit works together with PublicVar, which resets
                            // PublicVar.DownLength once a second. Writers wait in 100 ms steps
                            // while the shared counter is over NewMaxSpeed MB.
                            if (PublicConfig.NewMaxSpeed > 0f)
                            {
                                while (PublicVar.DownLength > PublicConfig.NewMaxSpeed*1024f*1024f)
                                {
                                    Thread.Sleep(100);
                                }
                                PublicVar.DownLength += n;
                            }
                            while (downloadSize > 358400)
                            {
                                Thread.Sleep(100);
                            }
                            // A failed write ends the attempt, and its bytes are not counted.
                            try
                            {
                                fs.Write(buffer, 0, n);
                            }
                            catch
                            {
                                return;
                            }
                            allDownloadSize += n;
                            writtenBytes += n;
                            n = responseStream.Read(buffer, 0, bufferLength);
                        }
                    };
                    // Blocks until the ResponseWriter returns or the request times out.
                    client.Execute(request);
                    fs.Close();
                    if (isPause) return false;

                    // Both counts are accepted. Example: the final block 666-1000 has length 334,
                    // and a file ending at byte 999 returns 334 bytes, which matches.
                    if (writtenBytes == length + 1 || writtenBytes == length)
                    {
                        Log(destFilePath + " 下载完成");
                        return true;
                    }
                    // The counter is tested before it is incremented. Example: with a limit of 3,
                    // failures 1 to 3 retry and the fourth returns false.
                    if (!(errorCount++ < PublicConfig.MaxDownloadErrorNum))
                    {
                        Log(string.Format("{0} 下载失败次数超过{1}次", destFilePath, PublicConfig.MaxDownloadErrorNum));
                        return false;
                    }

                    //换下一个下载地址
                    var firstUrl = urls[0];
                    urls.Remove(firstUrl);
                    urls.Add(firstUrl);
                    Thread.Sleep(6000);
                }

                Log(string.Format("{0} 下载失败 {1}/{2}", destFilePath, errorCount, PublicConfig.MaxDownloadErrorNum));
                if (errorCount%5 == 0)
                {
                    urls = GetDurlList();
                    Log("重新获取下载地址");
                }
            }
            catch
            {
            }
            return false;
        }

        private void PartFinished(string filePath)
        {
            Log("分块下载完成:" + filePath);
            // The lock makes the count and the final merge happen on one thread only, so the merge
            // runs once.
            lock (Lock)
            {
                finishedCount++;
                // threadCount equals the number of part threads started. The final merge waits until
                // every part has called PartFinished.
                if (finishedCount == threadCount) //是最后一个下载线程
                {
                    // downTempFiles was filled in part index order, so the parts are joined in
                    // file order.
                    FileCombineHelper(savePath, downTempFiles);
                    isComplete = true;
                    isExit = true;
                    Log("-------------------------------- 合并完成 -------------------------------");
                }
            }
        }


        #region 合并文件

        /// <summary>
        /// Overwrites destFilePath with the sources joined in list order and deletes each source
        /// after it is copied unless Debug is set. moreMsg reports which file is being merged.
        /// </summary>
        private void FileCombineHelper(string destFilePath, List<string> srcFilePaths)
        {
            moreMsg = "正在合并文件...";
            NewC.CheckDownloadDir(destFilePath);
            FileInfo fi = new FileInfo(destFilePath);
            if (fi.Directory != null && !fi.Directory.Exists)
                fi.Directory.Create();
            Stream destStream = new FileStream(destFilePath, FileMode.Create);
            using (BinaryWriter bw = new BinaryWriter(destStream))
            {
                int count = 0;
                int lastCount = srcFilePaths.Count;
                foreach (var item in srcFilePaths)
                {
                    moreMsg = String.Format("正在合并第{0}/{1}份文件...", ++count, lastCount);
                    // A source that cannot be opened or read is retried every second until it
                    // succeeds or the application exits, after its bytes copied so far are cut off
                    // again. The merge blocks on a locked or missing part.
                    long itemStart = destStream.Position;
                    while (!PublicVar.IsExit)
                    {
                        try
                        {
                            using (var sourceStream = new FileStream(item, FileMode.Open))
                            {
                                using (BinaryReader br = new BinaryReader(sourceStream))
                                {
                                    // Reads at most 100 KB at a time. Example: a 250 KB file is
                                    // copied as 100, 100 and 50 KB, and ReadBytes returns fewer
                                    // bytes at the end. An empty file gives a size of 0, so
                                    // nothing is copied.
                                    int bufferSize = sourceStream.Length < 1024 * 100 ? (int)sourceStream.Length : 1024 * 100;
                                    long size = sourceStream.Length;
                                    while (size > 0)
                                    {
                                        bw.Write(br.ReadBytes(bufferSize));
                                        size -= bufferSize;
                                    }
                                    br.Close();
                                }
                                sourceStream.Close();
                            }

                            try
                            {
                                if (!PublicConfig.Debug)
                                    File.Delete(item);
                            }
                            catch (Exception ex)
                            {
                                Log("删除文件错误:" + ex.Message + " File:" + item);
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            destStream.SetLength(itemStart);
                            GC.Collect();
                            GC.Collect();
                            Thread.Sleep(1000);
                            Log("合并文件时出错:" + ex.Message + " File:" + item);
                        }
                    }
                }
                // Closing the writer also closes destStream.
                bw.Close();
                moreMsg = "";
                Log(destFilePath + "已合并完毕!");
            }
        }

        #endregion

        /// <summary>
        /// Its signature matches FilterUrl.
        /// </summary>
        public delegate void SystemDelegateFilterUrl(List<string> tempUrl, List<string> downUrls);
    }
}
