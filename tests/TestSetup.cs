using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelsaRa.Common;
using WelsaRa.Common.AWSAccess;
using WelsaRa.Common.S3;
using WelsaRa.Common.SDB;

namespace WelsaRa.Tests
{
    /// <summary>
    /// Once per test run, before any test reaches the stand-ins: writes a keys.txt with made-up keys
    /// where AwsKeys reads it, starts the shared work pools, points the application data folder at
    /// a fresh temporary folder and the external address lookup at a listener on 127.0.0.1.
    /// </summary>
    public abstract class TestSetup
    {
        public const string SecretKey = "test-secret-key";
        public static string ListenerUrl { get; private set; }
        private static readonly object s_lock = new object();
        private static bool s_ready;

        protected TestSetup()
        {
            lock (s_lock)
            {
                if (!s_ready)
                {
                    // Opens the X display here, before any thread builds a form: under Mono two threads doing it at once can fail with "Could not open display".
                    bool unused = System.Windows.Forms.SystemInformation.MenuAccessKeysUnderlined;
                    AwsKeysItem keys = new AwsKeysItem { ProductionKey = "test-access-key", ProductionSecretKey = SecretKey, DebugKey = "debug", DebugSecretKey = "debug" };
                    new WelsaRaFileOperations<AwsKeysItem>().WriteToFile(keys, Path.Combine(Environment.CurrentDirectory, "keys.txt"), "<passphrase>", "<salt>");
                    SDBWorkPool.GetInstance().StartWorkPool();
                    S3WorkPool.GetInstance().StartWorkPool();
                    string appData = Path.Combine(Path.GetTempPath(), Unique("appdata"));
                    Directory.CreateDirectory(appData);
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
                    StartListener();
                    WelsaRa.Common.Properties.Settings.Default.ExternalIPAddressUrl = ListenerUrl + "ip";
                    s_ready = true;
                }
            }
        }

        /// <summary>Answers every request on 127.0.0.1 with "127.0.0.1", or with the path asked for.</summary>
        private static void StartListener()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            ListenerUrl = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(ListenerUrl);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    byte[] body = Encoding.UTF8.GetBytes(path == "/ip" ? "127.0.0.1" : "you asked for " + path);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        protected static string Unique(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
