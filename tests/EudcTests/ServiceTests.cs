/*
 * End-to-end tests of EudcNoticeService run through ServiceHost. They cover answering a request
 * with one reply per listed file that exists, broadcasting only a changed file, stopping on
 * SIGTERM and releasing the port, and the installer's settings. They also cover recovering after
 * malformed requests, staying silent when the list file is old, and exiting when settings are
 * missing or the listen port is taken. Each test checks UDP traffic, event-log text or both, so
 * log wording is part of what they pin down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;
using Xunit;

namespace EudcTests
{
    public class ServiceTests
    {
        [Fact]
        public void Request_is_answered_with_each_existing_file()
        {
            using (ServiceHost iHost = new ServiceHost())
            using (UdpClient iClient = ServiceHost.Client(ServiceHost.ClientPort))
            {
                iHost.WriteList("A.TTE", "B.TTE", "C.TTE");
                // C.TTE stays in the list but its file is removed. It becomes the third item,
                // which must be skipped and logged as a warning (EntryType 2).
                File.Delete(Path.Combine(iHost.Dir, "eudc", "C.TTE"));
                iHost.StartReady();

                ServiceHost.Send(Common.Const.REQ1 + ServiceHost.ClientPort, ServiceHost.ListenPort);
                var iItems = ServiceHost.ReceiveAll(iClient);

                // Index 1 of each reply is the file name, and replies follow the list order.
                Assert.Equal(new[] { "A.TTE", "B.TTE" }, iItems.Select(i => i[1]));
                // The expected timestamp is the file's local last-write time formatted as
                // yyyyMMdd-HHmmss-fff.
                string iWrite = File.GetLastWriteTime(Path.Combine(iHost.Dir, "eudc", "A.TTE")).ToString("yyyyMMdd-HHmmss-fff");
                Assert.Equal(new[] { ServiceHost.ServerPaths("A.TTE"), "A.TTE", "Font A.TTE", "932", iWrite }, iItems[0]);

                // The log must show the locations rewritten as UNC=, FTP=host:port/path with
                // USER=, and HTTP=host:port/path, with the password left out.
                string iSent = iHost.WaitEntry("1件目送信");
                Assert.Contains("UNC=\\\\srv\\eudc\\A.TTE", iSent);
                Assert.Contains("FTP=srv:21/eudc/A.TTE　USER=user1", iSent);
                Assert.Contains("HTTP=srv:8080/eudc/A.TTE", iSent);
                Assert.DoesNotContain("pass1", iSent);
                string iMissing = iHost.WaitEntry("3件目は対象外字が見つからないため未送信");
                Assert.Contains("EntryType: 2", iMissing);
                Assert.Contains("eudc/C.TTE", iMissing);
            }
        }

        [Theory]
        [InlineData("127.0.0.1")]
        [InlineData("127.255.255.255")]
        public void Changed_file_is_broadcast_alone(string iBroadcastIP)
        {
            using (ServiceHost iHost = new ServiceHost())
            using (UdpClient iClient = ServiceHost.Client(ServiceHost.BroadcastPort))
            {
                // This must be set before WriteList, which writes it into the settings. The second
                // case uses a broadcast address on the loopback network.
                iHost.BroadcastIP = iBroadcastIP;
                iHost.WriteList("A.TTE", "B.TTE");
                iHost.StartReady();

                // Only B.TTE changes, so every broadcast item must name B.TTE and none may name
                // A.TTE.
                File.AppendAllText(Path.Combine(iHost.Dir, "eudc", "B.TTE"), "changed");
                var iItems = ServiceHost.ReceiveAll(iClient);

                Assert.NotEmpty(iItems);
                Assert.All(iItems, i => Assert.Equal("B.TTE", i[1]));
            }
        }

        [Fact]
        public void Sigterm_stops_service_and_frees_port()
        {
            using (ServiceHost iHost = new ServiceHost())
            {
                iHost.WriteList("A.TTE");
                iHost.StartReady();

                // This passes only if the process exits within 10 seconds of SIGTERM.
                Assert.True(iHost.Stop());

                iHost.WaitEntry("EudcNoticeService Stop");
                // Binding without address reuse succeeds only if the service released ListenPort;
                // Close frees the port again.
                ServiceHost.Hold(ServiceHost.ListenPort).Close();
            }
        }

        [Fact]
        public void Installer_installs_service_under_its_own_name()
        {
            // Runs installutil from a fixed Mono path in the output directory. The test then
            // checks in-process that the service installer uses the service's own ServiceName,
            // automatic start and the LocalSystem account.
            ProcessStartInfo iInfo = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe EudcNoticeService.exe");
            iInfo.UseShellExecute = false;
            iInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Process iProc = Process.Start(iInfo);
            iProc.WaitForExit();
            Assert.Equal(0, iProc.ExitCode);

            EudcNoticeService.ProjectInstaller iInstaller = new EudcNoticeService.ProjectInstaller();
            ServiceInstaller iService = iInstaller.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new EudcNoticeService.EudcNoticeService().ServiceName, iService.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, iService.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, iInstaller.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void Bad_requests_are_logged_and_next_request_is_answered()
        {
            using (ServiceHost iHost = new ServiceHost())
            using (UdpClient iClient = ServiceHost.Client(ServiceHost.ClientPort))
            {
                iHost.WriteList("A.TTE");
                iHost.StartReady();

                // A REQ1 with a non-numeric port must be logged and get no reply. A datagram
                // without a known prefix is logged as unprocessed data. The ReceiveAll after these
                // waits out its 3-second timeout to confirm that no reply came.
                ServiceHost.Send(Common.Const.REQ1 + "abc", ServiceHost.ListenPort);
                iHost.WaitEntry("Client return port error!! (EUDC01:abc)");
                ServiceHost.Send("HELLO", ServiceHost.ListenPort);
                Assert.Contains("Data[HELLO]", iHost.WaitEntry("未処理データ:"));
                Assert.Empty(ServiceHost.ReceiveAll(iClient));

                // A valid request must still get exactly one reply, showing that the listener
                // survived both bad datagrams.
                ServiceHost.Send(Common.Const.REQ1 + ServiceHost.ClientPort, ServiceHost.ListenPort);
                Assert.Single(ServiceHost.ReceiveAll(iClient));
            }
        }

        [Fact]
        public void Nothing_is_sent_after_trial()
        {
            using (ServiceHost iHost = new ServiceHost())
            using (UdpClient iClient = ServiceHost.Client(ServiceHost.ClientPort))
            {
                iHost.WriteList("A.TTE");
                // Moves the list file's write time back 61 days; the service must then answer
                // nothing and log the trial-period message.
                File.SetLastWriteTime(iHost.ListPath, DateTime.Now.AddDays(-61));
                iHost.StartReady();

                ServiceHost.Send(Common.Const.REQ1 + ServiceHost.ClientPort, ServiceHost.ListenPort);

                Assert.Empty(ServiceHost.ReceiveAll(iClient));
                iHost.WaitEntry("試用期間が過ぎているため外字サーバは応答を返しません。");
            }
        }

        [Fact]
        public void Missing_settings_exit_without_listening()
        {
            using (ServiceHost iHost = new ServiceHost())
            {
                // No WriteList call is made, so no registry settings exist. Start is used instead
                // of StartReady because the service never logs that monitoring began.
                iHost.Start();

                Assert.True(iHost.Proc.WaitForExit(15000));
                iHost.WaitEntry("外字サーバのレジストリの設定値が読み込めません。");
                // The missing accept-thread entry shows the service exited before it began
                // listening.
                Assert.DoesNotContain(iHost.Entries(), e => e.Contains("受付スレッド開始"));
            }
        }

        [Fact]
        public void Listen_port_in_use_exits()
        {
            using (ServiceHost iHost = new ServiceHost())
            using (ServiceHost.Hold(ServiceHost.ListenPort))
            {
                iHost.WriteList("A.TTE");
                iHost.Start();

                Assert.True(iHost.Proc.WaitForExit(15000));
                Assert.Contains("EntryType: 2", iHost.WaitEntry("受信ポート：" + ServiceHost.ListenPort + "は利用できません。"));
                Assert.Contains("EntryType: 1", iHost.WaitEntry("通信ポートが利用利用できないためサービスを開始できません。"));
            }
        }
    }
}
