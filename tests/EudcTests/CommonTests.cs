/*
 * Runs the requester executable under mono as a child process and checks three things: the UDP
 * request it sends, its argument-checking messages, and the event arguments passed on by
 * ClassFileInfo.DataTrance. Registry reads for the child go to a temporary tree for each test. The
 * socket test binds a UdpClient on ListenPort before the requester starts, so the request datagram
 * is captured. The requester's own client listen port and broadcast address come from registry
 * values written just before it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace EudcTests
{
    public class CommonTests
    {
        static string RunRequester(string iRegistryRoot, string iArgs)
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot block
            // the child. Only stdout is captured, so text the requester writes to stderr never
            // reaches the assertions.
            ProcessStartInfo iInfo = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EudcRequester.exe") + " " + iArgs);
            iInfo.UseShellExecute = false;
            iInfo.RedirectStandardOutput = true;
            // MONO_REGISTRY_PATH points Mono's registry emulation at iRegistryRoot/registry, the
            // same tree that ServiceHost.WriteRegistry fills.
            iInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(iRegistryRoot, "registry");
            using (Process iProc = Process.Start(iInfo))
            {
                string iOut = iProc.StandardOutput.ReadToEnd();
                iProc.WaitForExit();
                return iOut;
            }
        }

        [Theory]
        [InlineData("127.0.0.1")]
        [InlineData("127.255.255.255")]
        public void Requester_sends_client_listen_port_to_server(string iBroadcastIP)
        {
            using (ServiceHost iHost = new ServiceHost())
            using (var iServer = ServiceHost.Client(ServiceHost.ListenPort))
            {
                // These settings should make the payload REQ1 followed by ClientPort, for example
                // REQ1 + "21003".
                ServiceHost.WriteRegistry(iHost.Dir, "eudcupdateservice", ServiceHost.Value("ListenPort", ServiceHost.ClientPort) + ServiceHost.Value("BroadcastIP", iBroadcastIP));

                string iOut = RunRequester(iHost.Dir, ServiceHost.SendPort + " " + ServiceHost.ListenPort);

                IPEndPoint iEp = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal(Common.Const.REQ1 + ServiceHost.ClientPort, Encoding.UTF8.GetString(iServer.Receive(ref iEp)));
                // The datagram's source port must equal the first command-line argument, SendPort
                // 21011.
                Assert.Equal(ServiceHost.SendPort, iEp.Port);
                Assert.Contains("外字リクエスト完了", iOut);
            }
        }

        [Theory]
        [InlineData("1", "EudcRequester.exe <UDP送信ポート> <外字サーバの受信ポート>")]
        [InlineData("x 1", "Err: UDP送信ポートは 0～65535を指定してください。")]
        [InlineData("1 65536", "Err: 外字サーバのUDP受信ポートは 0～65535を指定してください。")]
        public void Requester_rejects_bad_arguments(string iArgs, string iMessage)
        {
            // The temp directory is passed as the registry root, and no values are written for
            // these argument cases.
            Assert.Contains(iMessage, RunRequester(Path.GetTempPath(), iArgs));
        }

        [Fact]
        public void DataTrance_hands_mode_and_text_to_handler()
        {
            Common.ClassFileInfo iInfo = new Common.ClassFileInfo();
            // This call happens while OnTrance has no subscriber, so it must not throw in that
            // state.
            iInfo.DataTrance(1, "none");

            Common.ClassFileInfo.ClassFileInfoEventArg iArg = null;
            iInfo.OnTrance += e => iArg = e;
            iInfo.DataTrance(2, "text");

            Assert.Equal(2, iArg.Mode);
            Assert.Equal("text", iArg.ArgString);
        }
    }
}
