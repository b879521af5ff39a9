/*
 * Builds a separate environment for each test in a fresh temporary directory. It holds Mono
 * registry XML files for the settings, an EudcList.xml list with matching files under eudc/, and a
 * local event-log directory. It then runs EudcNoticeService.exe under mono-service, with
 * environment variables pointing at these. The usual order is the constructor, WriteList, Start or
 * StartReady, then polling the log with WaitEntry; Dispose stops the process and deletes the
 * directory. Static helpers open, hold and send on UDP ports and decode the service's replies.
 * Parallel tests are turned off for the assembly because all tests share the same fixed port
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EudcTests
{
    /// <summary>
    /// 一時ディレクトリに設定・外字リスト・イベントログを置き、ビルドしたサービスを mono-service で動かす。
    /// </summary>
    sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// These fixed ports are shared by all tests. ListenPort and SendPort go into the service
        /// settings, ClientPort is where replies are expected, and BroadcastPort receives change
        /// notices.
        /// </summary>
        public const int ListenPort = 21001;
        public const int SendPort = 21011;
        public const int BroadcastPort = 21002;
        public const int ClientPort = 21003;

        /// <summary>
        /// A new GUID per instance gives each test its own directory, log and lock file.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "eudc-" + Guid.NewGuid().ToString("N"));
        public Process Proc = null;
        public string BroadcastIP = "127.0.0.1";

        public ServiceHost()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "eudc"));
        }

        public string ListPath { get { return Path.Combine(Dir, "EudcList.xml"); } }

        public static void WriteRegistry(string iRoot, string iKey, string iValues)
        {
            // With 8-byte pointers the key is placed under wow6432node/; with 4-byte pointers it
            // sits directly under software/.
            string iKeyDir = Path.Combine(iRoot, "registry/LocalMachine/software/" + (IntPtr.Size == 4 ? "" : "wow6432node/") + "torlevio/" + iKey);
            Directory.CreateDirectory(iKeyDir);
            File.WriteAllText(Path.Combine(iKeyDir, "values.xml"), "<values>\n" + iValues + "</values>\n");
        }

        public static string Value(string iName, object iValue)
        {
            // An int is typed "int" and anything else "string". Values are joined in unescaped, so
            // names and values must not contain XML special characters.
            return "<value name=\"" + iName + "\" type=\"" + (iValue is int ? "int" : "string") + "\">" + iValue + "</value>\n";
        }

        public static string ServerPaths(string iName)
        {
            // Joins UNC, FTP and HTTP locations with "#|#". ServiceTests checks how the service
            // logs these, including that the password is left out.
            return "UNC:\\\\srv\\eudc\\" + iName + "#|#FTP:srv:21:PATH=eudc/" + iName + ":U=user1:P=pass1:PAS=1#|#HTTP:srv:8080:PATH=eudc/" + iName;
        }

        /// <summary>設定と、iNames の外字ファイル（eudc/ 以下に作成）を並べたリストを書く。</summary>
        public void WriteList(params string[] iNames)
        {
            // Each call also rewrites the service settings using the current BroadcastIP, so set
            // BroadcastIP before calling.
            WriteRegistry(Dir, "eudcnoticeservice", Value("EudcCheckFileList", "EudcList.xml") + Value("BroadcastIP", BroadcastIP)
                + Value("ListenPort", ListenPort) + Value("SendPort", SendPort) + Value("UpdateBroadcastListenPort", BroadcastPort));
            Common.EudcList iList = new Common.EudcList();
            foreach (string iName in iNames)
            {
                // Each file's content is its own name, so the files differ and appending text
                // changes them.
                File.WriteAllText(Path.Combine(Dir, "eudc", iName), iName);
                // Replies carry these values in a fixed order: server locations, name, font name,
                // "932" and write time. Request_is_answered_with_each_existing_file asserts this
                // order.
                iList.Add(new Common.EudcListItem("eudc/" + iName, ServerPaths(iName), iName, "Font " + iName, 932));
            }
            // EudcListItem is passed as an extra known type so the serializer can write the list's
            // items.
            XmlSerializer iSer = new XmlSerializer(typeof(Common.EudcList), new Type[] { typeof(Common.EudcListItem) });
            using (FileStream iFs = new FileStream(ListPath, FileMode.Create)) iSer.Serialize(iFs, iList);
        }

        public void Start()
        {
            // --no-daemon keeps the service in the foreground, so Proc is the service itself and
            // Stop can signal it by Id. The lock file and working directory both stay inside Dir.
            ProcessStartInfo iInfo = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Dir, "lock") + " -d:" + Dir + " "
                + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EudcNoticeService.exe"));
            iInfo.UseShellExecute = false;
            iInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            // The local: event-log type writes each entry as a numbered .log file under Dir/log,
            // which Entries reads.
            iInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Dir, "log");
            Proc = Process.Start(iInfo);
        }

        /// <summary>起動してリクエスト受付まで待つ。</summary>
        public void StartReady()
        {
            Start();
            WaitEntry("監視開始");
            // The half-second pause after the log line gives the listener time to accept requests.
            Thread.Sleep(500);
        }

        public List<string> Entries()
        {
            string iDir = Path.Combine(Dir, "log", "EudcService");
            if (!Directory.Exists(iDir)) return new List<string>();
            // Files are sorted by their numeric name, so "10.log" comes after "9.log". A file name
            // that is not an integer makes int.Parse throw.
            return Directory.GetFiles(iDir, "*.log").OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Select(File.ReadAllText).ToList();
        }

        public string WaitEntry(string iText)
        {
            // Polls 150 times at 100 ms, about 15 seconds, then fails with every current entry in
            // the message.
            for (int i = 0; i < 150; i++)
            {
                string iEntry = Entries().FirstOrDefault(e => e.Contains(iText));
                if (iEntry != null) return iEntry;
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("イベントログに無し: " + iText + "\n" + string.Join("\n", Entries()));
        }

        /// <summary>SIGTERM を送り、終了したかを返す。</summary>
        public bool Stop()
        {
            // kill -TERM lets the service run its stop handling. Stop returns false if the process
            // has not exited within 10 seconds.
            Process.Start("kill", "-TERM " + Proc.Id).WaitForExit();
            return Proc.WaitForExit(10000);
        }

        public void Dispose()
        {
            // Kill is used only when SIGTERM did not end the process. Deletion errors are
            // swallowed so cleanup cannot hide the test's own result.
            if (Proc != null && !Proc.HasExited && !Stop()) Proc.Kill();
            try { Directory.Delete(Dir, true); } catch { }
        }

        public static UdpClient Client(int iPort)
        {
            UdpClient iClient = new UdpClient(new IPEndPoint(IPAddress.Any, iPort));
            // The 3-second timeout makes Receive throw SocketException, which ReceiveAll treats as
            // the end of the data.
            iClient.Client.ReceiveTimeout = 3000;
            return iClient;
        }

        /// <summary>Mono は既定で SO_REUSEADDR を付けるため、付けずにポートを占有する。</summary>
        public static Socket Hold(int iPort)
        {
            Socket iSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Listen_port_in_use_exits uses this to block the service's port. The SIGTERM test
            // uses a successful bind to show the port was released.
            iSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            iSocket.Bind(new IPEndPoint(IPAddress.Any, iPort));
            return iSocket;
        }

        public static void Send(string iText, int iPort)
        {
            // Port 0 lets the system pick the source port.
            using (UdpClient iClient = Client(0))
            {
                byte[] iBytes = Encoding.UTF8.GetBytes(iText);
                iClient.Send(iBytes, iBytes.Length, "127.0.0.1", iPort);
            }
        }

        /// <summary>3秒途切れるまで受信した EUDC00 データを、タブ区切りの項目に戻して返す。</summary>
        public static List<string[]> ReceiveAll(UdpClient iClient)
        {
            List<string[]> iList = new List<string[]>();
            IPEndPoint iEp = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    // Each datagram is REQ0 followed by Base64 of UTF-16 text. The decoded text is
                    // split on tabs, so each field has a fixed index; for example, index 1 is the
                    // file name.
                    string iData = Encoding.UTF8.GetString(iClient.Receive(ref iEp));
                    Assert.StartsWith(Common.Const.REQ0, iData);
                    iList.Add(Encoding.Unicode.GetString(Convert.FromBase64String(iData.Substring(Common.Const.REQ0.Length))).Split('\t'));
                }
            }
            catch (SocketException) { }
            return iList;
        }
    }
}
