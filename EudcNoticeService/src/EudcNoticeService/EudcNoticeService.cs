/*
 * Runs a Windows service that tells font clients where to get the watched character files. OnStart
 * reads settings from the registry, probes both UDP ports and starts two threads. The receiver
 * thread loads the XML file list and attaches a FileSystemWatcher to each file. It turns each
 * request datagram, stored by ReceiveCallback in s_UdpData, into a QItem on s_SendQueue, and a
 * watched file's change event queues a broadcast QItem the same way. The sender thread drains the
 * queue and sends one EUDC00 datagram per matching item. OnStop interrupts both threads and
 * disposes the watchers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net;

namespace EudcNoticeService
{
    public partial class EudcNoticeService : ServiceBase
    {
        /// <summary>
        /// One pending reply. An empty LocalPath asks for every listed item, and a non-empty one
        /// limits the send to the item with that path. Port records the requester's source port, or
        /// -1 for a change broadcast; the sender does not read it.
        /// </summary>
        public class QItem
        {
            public string IP;
            public int Port;
            public int ReturnPort;
            public string LocalPath;

            public QItem(string iIP, int iPort, int iReturnPort,string iLocalPath)
            {
                IP = iIP;
                Port = iPort;
                ReturnPort = iReturnPort;
                LocalPath = iLocalPath;
            }
        }

        /// <summary>
        /// The receiver thread, watcher callbacks and the sender thread all share this queue; every
        /// Enqueue and Dequeue is done under a lock on the queue itself.
        /// </summary>
        static Queue<QItem> s_SendQueue = new Queue<QItem>();
        /// <summary>
        /// Latest received datagram in the form IP[..] Port[..] Data[..]; an empty string means
        /// nothing is waiting to be handled.
        /// </summary>
        static string s_UdpData = "";

        static Thread s_UdpRcvThread = null;
        static Thread s_UdpSendThread = null;

        /// <summary>
        /// Trial length in days, checked against the age of the list file when no license file
        /// exists.
        /// </summary>
        const int cons_tryDays = 60;
        static string s_BroadcastIP = "255.255.255.255";
        static string s_eudcCheckFileListPath = "";
        static string s_license = "";
        /// <summary>
        /// OnStart replaces these port defaults and the broadcast address with values from the
        /// registry.
        /// </summary>
        static int s_listenPort = 1001;
        static int s_sendPort = 1011;
        static int s_UpdateBroadcastListenPort = 1002;

        static Common.EudcList s_eudcList = null;
        /// <summary>
        /// Replaced by the creation time of the list file when that file exists; that time is the
        /// trial start and is logged as the service ID.
        /// </summary>
        private DateTime s_serviceStartDate = System.DateTime.Now;

        public EudcNoticeService()
        {
            string EVENT_LOG = "EudcService";
            string SOURCE_NAME = "EudcNotice";

            InitializeComponent();
            eventLog1.Log = EVENT_LOG;
            eventLog1.Source = SOURCE_NAME;

            // Create the source, if it does not already exist.
            if (!EventLog.SourceExists(SOURCE_NAME, eventLog1.MachineName))
            {
                // The new source is bound to the EudcService log, so later WriteEntry calls
                // through eventLog1 land there.
                EventSourceCreationData data = new EventSourceCreationData(SOURCE_NAME, EVENT_LOG);
                data.MachineName = eventLog1.MachineName;
                EventLog.CreateEventSource(data);
            }
        }

        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("EudcNoticeService Start", EventLogEntryType.Information, 100);

            // 情報取得
            try
            {
                string RegPath = "";
                // IntPtr.Size is 4 in a 32-bit process. A 64-bit process reads the same settings
                // through the Wow6432Node path.
                if (IntPtr.Size == 4)
                {
                    // 32Bit
                    RegPath = @"SOFTWARE\torlevio\EudcNoticeService";
                }
                else
                {
                    // 64Bit
                    RegPath = @"SOFTWARE\Wow6432Node\torlevio\EudcNoticeService";
                }
                // A missing key returns null and a value of the wrong kind fails its cast; either
                // one throws, is caught below and ends the process. The three port values must be
                // stored as DWORDs, because they are unboxed straight to int.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegPath, false);
                s_eudcCheckFileListPath = (string)key.GetValue("EudcCheckFileList");
                s_license = (string)key.GetValue("Checking");
                s_BroadcastIP = (string)key.GetValue("BroadcastIP");
                s_listenPort = (int)key.GetValue("ListenPort");
                s_sendPort = (int)key.GetValue("SendPort");
                s_UpdateBroadcastListenPort = (int)key.GetValue("UpdateBroadcastListenPort");
                key.Close();

                string iLogStr = "外字サーバ設定値";
                iLogStr += "\nブロードキャストIP：" + s_BroadcastIP.ToString();
                iLogStr += "\n受信ポート：" + s_listenPort.ToString();
                iLogStr += "\n送信ポート：" + s_sendPort.ToString();
                iLogStr += "\n一斉通知クライアントポート：" + s_UpdateBroadcastListenPort.ToString();
                eventLog1.WriteEntry(iLogStr, EventLogEntryType.Information);
            }
            catch (Exception exp)
            {
                eventLog1.WriteEntry("外字サーバのレジストリの設定値が読み込めません。\n" + exp.Message, EventLogEntryType.Error);
                // Exit ends the whole process at once with code -900, so OnStart never returns and
                // no thread is started.
                System.Environment.Exit(-900);
            }

            // 通信に利用するポートがアクセスできるかをチェック
            UdpClient udpC = null;
            bool bPortCheck = true;
            try
            {
                udpC = new UdpClient(s_listenPort);
            }
            catch (Exception exp)
            {
                eventLog1.WriteEntry("受信ポート：" + s_listenPort.ToString() + "は利用できません。使用中でないか確認してください。\n" + exp.Message, EventLogEntryType.Warning);
                bPortCheck = false;
            }
            finally
            {
                // udpC is reset to null in every case, so the next probe starts clean.
                if (udpC != null) udpC.Close(); udpC = null;
            }
            try
            {
                udpC = new UdpClient(s_sendPort);
            }
            catch (Exception exp)
            {
                eventLog1.WriteEntry("送信ポート：" + s_sendPort.ToString() + "は利用できません。使用中でないか確認してください。\n" + exp.Message, EventLogEntryType.Warning);
                bPortCheck = false;
            }
            finally
            {
                if (udpC != null) udpC.Close(); udpC = null;
            }

            // The probe sockets are already closed at this point, so the threads can bind the same
            // ports again.
            if (bPortCheck)
            {
                StartThread();
            }
            else
            {
                eventLog1.WriteEntry("通信ポートが利用利用できないためサービスを開始できません。", EventLogEntryType.Error);
                // Ends the process with code -999 rather than leaving a running service with no
                // threads.
                System.Environment.Exit(-999);
            }
        }

        protected override void OnStop()
        {
            DisposeThread();
            eventLog1.WriteEntry("EudcNoticeService Stop", EventLogEntryType.Information, 100);
        }

#region スレッド関連
        /// <summary>
        /// The null checks keep a repeated call from starting a second receiver or sender.
        /// </summary>
        private void StartThread()
        {
            if (s_UdpRcvThread == null)
            {
                s_UdpRcvThread = new Thread(UdpReceiver);
                s_UdpRcvThread.Start();
            }
            if (s_UdpSendThread == null)
            {
                s_UdpSendThread = new Thread(UdpSender);
                s_UdpSendThread.Start();
            }
        }

        /// <summary>
        /// Interrupt makes the thread's next Thread.Sleep throw ThreadInterruptedException, so the
        /// thread can log its stop and close its socket in finally; the 100 ms pause gives it time
        /// to do so before Abort. The watchers are disposed last, so no change event queues work
        /// after the threads are gone.
        /// </summary>
        private void DisposeThread()
        {
            if (s_UdpRcvThread != null)
            {
                s_UdpRcvThread.Interrupt();
                Thread.Sleep(100);
                s_UdpRcvThread.Abort();
                s_UdpRcvThread = null;
            }
            if (s_UdpSendThread != null)
            {
                s_UdpSendThread.Interrupt();
                Thread.Sleep(100);
                s_UdpSendThread.Abort();
                s_UdpSendThread = null;
            }
            if (s_eudcList != null)
            {
                // リソースの解放
                foreach (Common.EudcListItem item in s_eudcList.item)
                {
                    // anyObject holds the FileSystemWatcher made in UdpReceiver, or null where
                    // creating it failed.
                    if (item.anyObject != null)
                    {
                        ((FileSystemWatcher)item.anyObject).EnableRaisingEvents = false;
                        ((FileSystemWatcher)item.anyObject).Dispose();
                        item.anyObject = null;
                    }
                }
                s_eudcList = null;
            }
        }
#endregion

#region 受信処理
        // UDP受信用データホルダ
        public class UdpState
        {
            /// <summary>
            /// ep is passed to EndReceive by reference and comes back holding the sender's address
            /// and port.
            /// </summary>
            public UdpClient client;
            public IPEndPoint ep;
        }

        private static void ReceiveCallback(IAsyncResult ar)
        {
            UdpClient u = ((UdpState)(ar.AsyncState)).client;
            IPEndPoint e = ((UdpState)(ar.AsyncState)).ep;
        
            try
            {
                Byte[] receiveBytes = u.EndReceive(ar, ref e);
                lock (s_UdpData)
                {
                    s_UdpData = "IP["+ e.Address.ToString() + "] Port["+ e.Port + "] Data[" + Encoding.UTF8.GetString(receiveBytes)+"]";
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Loads the list and its watchers, then handles one datagram at a time on the listen port
        /// until the thread is interrupted.
        /// </summary>
        private void UdpReceiver()
        {
            eventLog1.WriteEntry("外字クライアントからのリクエスト受付スレッド開始", EventLogEntryType.Information);

            int iCount = 0;
            // 外字対象ファイル読み込み
            if (File.Exists(s_eudcCheckFileListPath))
            {
                // The list file's creation time becomes the trial start date that UdpSender
                // checks.
                s_serviceStartDate = System.IO.File.GetCreationTime(s_eudcCheckFileListPath);
                // XmlSerializer rebuilds the EudcList and its EudcListItem entries from the file.
                // The file is opened read-only with read sharing, so other readers are not
                // blocked.
                Type[] extraTypes = { typeof(Common.EudcListItem) };
                XmlSerializer ser = new XmlSerializer(typeof(Common.EudcList), extraTypes);
                using (FileStream fs = new FileStream(s_eudcCheckFileListPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    s_eudcList = (Common.EudcList)(ser.Deserialize(fs));
                    foreach (Common.EudcListItem item in s_eudcList.item)
                    {

                        // FileSystemWatcherの作成（変更を監視する）
                        string ciLogStr = "対象ファイル監視";
                        string ciLogExpStr = "";
                        try
                        {
                            // The watcher watches the directory of LocalPath, filtered to its file
                            // name, and fires only on last-write changes. A bad directory throws;
                            // the item is then left without a watcher but is still served on
                            // request.
                            item.anyObject = new System.IO.FileSystemWatcher();
                            ((FileSystemWatcher)item.anyObject).Path = System.IO.Path.GetDirectoryName(item.LocalPath);
                            ((FileSystemWatcher)item.anyObject).Filter = System.IO.Path.GetFileName(item.LocalPath);
                            ((FileSystemWatcher)item.anyObject).NotifyFilter = NotifyFilters.LastWrite;
                            ((FileSystemWatcher)item.anyObject).EnableRaisingEvents = true;
                            ((FileSystemWatcher)item.anyObject).Changed += new FileSystemEventHandler(eudcFileChanged);
                            ciLogStr += "を開始します。";
                        }
                        catch (Exception exp)
                        {
                            ciLogStr += "は開始できません。";
                            ciLogExpStr = exp.Message;
                            item.anyObject = null;
                        }

                        ciLogStr += "\nサーバ外字(Local)：" + item.LocalPath;
                        if (ciLogExpStr.Length > 0) ciLogStr += "\n" + ciLogExpStr;
                        // The entry is written as Warning when watcher setup failed and as
                        // Information otherwise.
                        eventLog1.WriteEntry(ciLogStr, (ciLogExpStr.Length>0 ? EventLogEntryType.Warning : EventLogEntryType.Information));
                    }
                } 
            }

            // With no list file, s_eudcList stays null, the logged count is 0, and the sender
            // answers requests with nothing.
            iCount = s_eudcList == null ? 0 : s_eudcList.item.Count;
            eventLog1.WriteEntry("外字監視データ" + iCount.ToString() + "件 監視開始／サービスID[" + s_serviceStartDate.ToString("yyyyMMdd") + "]", EventLogEntryType.Information);

            // 待機する IP アドレスとポートを設定
            IPEndPoint localEp = new IPEndPoint(IPAddress.Any, s_listenPort);
            // UdpClient の作成
            UdpClient u = new UdpClient(localEp);

            UdpState s = new UdpState();
            s.client = u;
            s.ep = localEp;

            // Singleline lets the data group span line breaks. The data group needs at least one
            // character, so an empty datagram does not match.
            Regex r = new Regex(@"^IP\[(?<ip>\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})\] Port\[(?<port>\d{1,6})\] Data\[(?<data>.+)\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            try
            {
                // The outer loop posts one BeginReceive per datagram. The inner loop polls every
                // 100 ms until ReceiveCallback stores text, handles that text, then breaks out so
                // the next receive is posted.
                while (true)
                {
                    u.BeginReceive(new AsyncCallback(ReceiveCallback), s);
                    while (true)
                    {
                        // Length is only a quick check. The copy and the clear happen together
                        // under the lock, so each text is handled once.
                        if (s_UdpData.Length > 0)
                        {
                            string iUdpData = "";
                            lock (s_UdpData)
                            {
                                iUdpData = s_UdpData;
                                s_UdpData = "";
                            }
                            Match m = r.Match(iUdpData);
                            // Text that does not match the wrapper is dropped without a log entry.
                            if (!m.Success) break;

                            // IndexOf returning 0 means the data starts with the EUDC01 prefix.
                            if (m.Groups["data"].Value.IndexOf(Common.Const.REQ1) == 0)
                            {
                                /*
                                    サーバ外字情報返却要求(EUDC01)
                                    EUDCデータ返却要求です。
                                */
                                int iSendPort = -1;
                                string ciLogStr = "リクエスト受付\nIP:" + m.Groups["ip"].Value + "\nPort:" + m.Groups["port"].Value;

                                try
                                {
                                    // The rest of the data is the client's return port; for
                                    // example, EUDC01:5000 gives 5000. Text that is not a number
                                    // throws, is logged as an error and queues nothing. The empty
                                    // LocalPath asks the sender for every item.
                                    iSendPort = int.Parse(m.Groups["data"].Value.Replace(Common.Const.REQ1, ""));
                                    lock(s_SendQueue) s_SendQueue.Enqueue(new QItem(m.Groups["ip"].Value, int.Parse(m.Groups["port"].Value), iSendPort, ""));
                                    ciLogStr += "\nClient return port=" + iSendPort.ToString();
                                    eventLog1.WriteEntry(ciLogStr, EventLogEntryType.Information);
                                }
                                catch
                                {
                                    ciLogStr += "\nClient return port error!! (" + m.Groups["data"].Value + ")";
                                    eventLog1.WriteEntry(ciLogStr, EventLogEntryType.Error);
                                }
                            }
                            else
                            {
                                // Any other data, including the other prefixes in Const, is only
                                // logged.
                                eventLog1.WriteEntry("未処理データ:" + iUdpData, EventLogEntryType.Warning);
                            }
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                // Reached when DisposeThread interrupts this thread during Thread.Sleep.
                eventLog1.WriteEntry("外字クライアントからのリクエスト受付スレッド停止", EventLogEntryType.Information);
            }
            finally
            {
                //終了時は必ずCloseを呼ぶこと
                u.Close();
            }
        }
#endregion

#region 送信処理
        /// <summary>
        /// Runs on a watcher thread for each Changed event on a watched file. It queues a broadcast
        /// to the configured address and update port, carrying the file's full path, so the sender
        /// resends only that item.
        /// </summary>
        public static void eudcFileChanged(object source, FileSystemEventArgs e)
        {
            if (e.ChangeType == System.IO.WatcherChangeTypes.Changed)
            {
                lock (s_SendQueue) s_SendQueue.Enqueue(new QItem(s_BroadcastIP, -1, s_UpdateBroadcastListenPort, e.FullPath));
            }
        }

        /// <summary>
        /// Binds the send port as the source of every reply. EnableBroadcast must be set before the
        /// thread can send to an address such as 255.255.255.255.
        /// </summary>
        private void UdpSender()
        {
            eventLog1.WriteEntry("外字クライアントへの返答スレッド開始", EventLogEntryType.Information);

            //ローカルIPアドレス、ポートでソケットを作成
            UdpClient u = new UdpClient(s_sendPort);
            u.EnableBroadcast = true;
            try
            {
                while (true)
                {
                    // Count is read outside the lock. Only this thread dequeues, so a non-empty
                    // queue stays non-empty until the Dequeue below.
                    if (s_SendQueue.Count > 0)
                    {
                        QItem iSendItem = null;
                        lock (s_SendQueue)
                        {
                            iSendItem = s_SendQueue.Dequeue();
                        }
                        // Counts the items visited for this request, whether sent or not, for the
                        // log lines.
                        int iEudcCount = 1;
                        string ciLogStr = "外字情報送信開始\nIP:" + iSendItem.IP + "\nSend Port:" + iSendItem.ReturnPort.ToString();
                        eventLog1.WriteEntry(ciLogStr, EventLogEntryType.Information);

                        if (s_eudcList != null)
                        {
                            //送信
                            foreach (Common.EudcListItem item in s_eudcList.item)
                            {
                                // Paths are compared case-insensitively, so a change on
                                // C:\EUDC\A.TTE matches an item listed as c:\eudc\a.tte; otherwise
                                // the strings must be identical.
                                if (iSendItem.LocalPath != "" && iSendItem.LocalPath.ToLower() != item.LocalPath.ToLower())
                                {
                                    continue;
                                }

                                // Without the license file, the trial is checked for each item. If
                                // the list file was created 61 days ago, Days is 61, which exceeds
                                // 60, and break drops the rest of this request; at exactly 60 days
                                // replies still go out.
                                if (!File.Exists(s_license))
                                {
                                    TimeSpan existDate = DateTime.Now - s_serviceStartDate;
                                    if (existDate.Days > cons_tryDays)
                                    {
                                        eventLog1.WriteEntry("試用期間が過ぎているため外字サーバは応答を返しません。\nライセンスを登録して下さい。", EventLogEntryType.Warning);
                                        break;
                                    }
                                }

                                string lastDateStr = "---";
                                EventLogEntryType iLogType;
                                // An item whose local file is missing is logged as a warning and
                                // not sent.
                                if (System.IO.File.Exists(item.LocalPath))
                                {
                                    lastDateStr = System.IO.File.GetLastWriteTime(item.LocalPath).ToString("yyyyMMdd-HHmmss-fff");

                                    // 送信データ作成
                                    string iTmpStr = "";
                                    // The payload has five tab-separated fields: server paths,
                                    // client font file, font name, code page, and the last write
                                    // time formatted yyyyMMdd-HHmmss-fff.
                                    iTmpStr += item.ServerPaths + "\t";
                                    iTmpStr += item.EudcFile + "\t";
                                    iTmpStr += item.TFont + "\t";
                                    iTmpStr += item.CP + "\t";
                                    // 外字更新機能にて通知するために最終更新日時を追加する
                                    iTmpStr += lastDateStr;

                                    // The text is encoded as UTF-16 and then as Base64, so the
                                    // datagram body after the EUDC00 prefix is plain ASCII; a
                                    // client has to reverse both steps.
                                    byte[] bEudcItem = Encoding.Unicode.GetBytes(iTmpStr);
                                    iTmpStr = Convert.ToBase64String(bEudcItem);

                                    Byte[] sendBytes = Encoding.UTF8.GetBytes(Common.Const.REQ0 + iTmpStr);
                                    // One datagram per item goes to the request's IP and return
                                    // port, or to the broadcast address for a change notice.
                                    u.Send(sendBytes, sendBytes.Length, iSendItem.IP, iSendItem.ReturnPort);

                                    ciLogStr = iEudcCount.ToString() + "件目送信";
                                    iLogType = EventLogEntryType.Information;
                                }
                                else
                                {
                                    ciLogStr = iEudcCount.ToString() + "件目は対象外字が見つからないため未送信";
                                    iLogType = EventLogEntryType.Warning;
                                }
                                
                                ciLogStr += "\nサーバ外字(Local)：" + item.LocalPath;
                                ciLogStr += "\nサーバ外字(Network)：" + paths2Logs(item.ServerPaths);
                                ciLogStr += "\n最終更新日時：" + lastDateStr;
                                ciLogStr += "\nクライアント対象外字：" + item.EudcFile;
                                ciLogStr += "\nクライアント対象Font：" + item.TFont;
                                ciLogStr += "\nクライアント対象CP：" + item.CP;
                                // The two-second pause comes after each visited item, so a request
                                // covering three items holds the sender for about six seconds, and
                                // any queued requests wait behind it.
                                eventLog1.WriteEntry(ciLogStr, iLogType);

                                // 通信をスローダウンしないと送信を失敗する
                                // (スローダウンを実施せず送信すると、外字Clientにて受信順序が乱れるケース確認済み)
                                Thread.Sleep(2000);

                                // カウントアップ
                                iEudcCount++;
                            }
                        }
                    }
                    // Idle poll interval between queue checks.
                    Thread.Sleep(100);
                }
            }
            catch (ThreadInterruptedException)
            {
                // Reached when DisposeThread interrupts a Sleep here or in the item loop.
                eventLog1.WriteEntry("外字クライアントへの返答スレッド停止", EventLogEntryType.Information);
            }
            finally
            {
                //終了時は必ずCloseを呼ぶこと
                u.Close();
            }
        }

        /// <summary>
        /// Turns a ServerPaths string into log lines. The string must split on #|# into exactly
        /// three parts, UNC then FTP then HTTP; any other count, or a null input, gives an empty
        /// string. For example,
        /// UNC:\\srv\eudc#|#FTP:host:21:PATH=e:U=u:P=p:PAS=1#|#HTTP:host:80:PATH=e gives the lines
        /// UNC=\\srv\eudc, FTP=host:21/e USER=u and HTTP=host:80/e.
        /// </summary>
        private string paths2Logs(string iPaths)
        {
            string iRes = "";

            string[] iStr = null;
            try
            {
                iStr = iPaths.Split(new string[] { Common.Const.PATHS_SP }, StringSplitOptions.None);
            }
            catch { iStr = null; }

            if (iStr != null && iStr.Length == 3)
            {
                Regex r;
                Match m;

                r = new Regex(Common.Const.REGEX_UNC);
                m = r.Match(iStr[0]);
                // A part that fails its pattern, or that matches with an empty host, adds nothing.
                if (m.Success)
                {
                    if (m.Groups["unc"].Value.Length > 0)
                    {
                        iRes += "\nUNC=" + m.Groups["unc"].Value;
                    }
                }
                r = new Regex(Common.Const.REGEX_FTP);
                m = r.Match(iStr[1]);
                if (m.Success)
                {
                    if (m.Groups["ftp"].Value.Length > 0)
                    {
                        // The psw and pas groups are left out of the log line.
                        iRes += "\nFTP=" + m.Groups["ftp"].Value + ":" + m.Groups["port"].Value + "/" + m.Groups["path"].Value
                            + "　USER=" + m.Groups["user"].Value;
                    }
                }
                r = new Regex(Common.Const.REGEX_HTTP);
                m = r.Match(iStr[2]);
                if (m.Success)
                {
                    if (m.Groups["http"].Value.Length > 0)
                    {
                        iRes += "\nHTTP=" + m.Groups["http"].Value + ":" + m.Groups["port"].Value + "/" + m.Groups["path"].Value;
                    }
                }
            }
            return iRes;

        }
#endregion

    }
}
