using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Common;
using Xunit;

namespace Dal.Tests
{
    /// <summary>
    /// Starts the stand-in of bilibili's servers on a free port with a data folder of its own, and
    /// sends every request through it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "dal-tests-" + Guid.NewGuid().ToString("N"));
        private readonly BiliServer.Server server;

        public StandIn()
        {
            Directory.CreateDirectory(DataDir);
            int port = FreePort();
            server = new BiliServer.Server(DataDir);
            server.Start(port);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            PublicConfig.HttpProt = "http://";
        }

        /// <summary>
        /// A port of this machine that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Puts a file of the given size, its bytes fixed by cid, into the data folder as the stream of av/cid.
        /// </summary>
        public string AddVideo(int av, int cid, int size)
        {
            string dir = Path.Combine(DataDir, "video", av.ToString(), cid.ToString());
            Directory.CreateDirectory(dir);
            byte[] bytes = new byte[size];
            new Random(cid).NextBytes(bytes);
            string file = Path.Combine(dir, "1.flv");
            File.WriteAllBytes(file, bytes);
            return file;
        }

        public void AddAccount(string name, string json)
        {
            Directory.CreateDirectory(Path.Combine(DataDir, "account"));
            File.WriteAllText(Path.Combine(DataDir, "account", name + ".json"), json);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(DataDir, true);
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
