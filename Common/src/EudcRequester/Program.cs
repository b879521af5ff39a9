/*
 * Sends one UDP broadcast request and exits. It checks two port arguments, then reads the client
 * listen port and broadcast address from the machine registry. It then sends "EUDC01:" plus that
 * listen port from the local port to the broadcast address at the server port. A bad argument or
 * setting prints a message and returns before any socket is opened, and a sent request is logged
 * only when the event source is registered.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics.Eventing;
using System.Net.Sockets;


namespace EudcRequester
{
    class Program
    {
        static System.Diagnostics.EventLog eventLog1;

        /// <summary>
        /// 外字 クライアントに指示を出すだけの一時常駐プロセス。
        /// イベントログに記録をする。
        /// </summary>
        /// <param name="args">udpポート番号（UDP送信用、サーバ受信用バインド番号）、外字サーバのリスニングポート番号、</param>
        static void Main(string[] args)
        {
            // Exactly two arguments are required; otherwise the usage text prints and nothing is
            // sent.
            if (args.Length != 2)
            {
                Console.WriteLine("↓実行形式");
                Console.WriteLine("EudcRequester.exe <UDP送信ポート> <外字サーバの受信ポート>");
                return;
            }
            int wPortNum = 0;
            int wServerListen = 0;
            int wClientListen = 0;
            String wBroadCast = "";

            try
            {
                wPortNum = int.Parse(args[0]);
                // A parse failure and an out-of-range value both fall into the catch, so one
                // message covers both. A value of 0 passes, and the socket then binds any free
                // port.
                if ((wPortNum < 0) || (wPortNum > 65535)) throw new Exception("err");

            }
            catch
            {
                Console.WriteLine("Err: UDP送信ポートは 0～65535を指定してください。");
                return;
            }
            try
            {
                wServerListen = int.Parse(args[1]);
                if ((wServerListen < 0) || (wServerListen > 65535)) throw new Exception("err");

            }
            catch
            {
                Console.WriteLine("Err: 外字サーバのUDP受信ポートは 0～65535を指定してください。");
                return;
            }

            string wReg = "";
            // IntPtr.Size is 4 in a 32-bit process; a 64-bit process reads the Wow6432Node path
            // instead.
            if (IntPtr.Size == 4)
            {
                wReg = @"SOFTWARE\torlevio\EudcUpdateService";
            }
            else
            {
                wReg = @"SOFTWARE\Wow6432Node\torlevio\EudcUpdateService";
            }
            RegistryKey wRegKey;
            try
            {
               wRegKey = Registry.LocalMachine.OpenSubKey(wReg, false);
               // When the key is missing nothing is read, and it is reported as an unreadable
               // settings file.
               if (wRegKey != null)
                {
                    // A missing value makes GetValue return null, so ToString throws and lands in
                    // the same catch. A non-numeric ListenPort fails int.Parse the same way.
                    wClientListen = int.Parse(wRegKey.GetValue("ListenPort").ToString());
                    wBroadCast = wRegKey.GetValue("BroadcastIP").ToString();
                    wRegKey.Close();
                }
                else throw new Exception("err");
            }
            catch
            {
               Console.WriteLine("Err: 外字クライアントサービスの設定ファイルが読み込めません。");
                return;
            }
            string sEventLogName = "EudcService";
            string sSourceName = "EudcRequester";
            eventLog1 = new System.Diagnostics.EventLog();
            eventLog1.Log = sEventLogName;
            eventLog1.Source = sSourceName;
            // If the source is not registered, the log object is dropped and the later write is
            // skipped.
            if (!System.Diagnostics.EventLog.SourceExists(sSourceName, eventLog1.MachineName))
            {
                eventLog1.Dispose();
                eventLog1 = null;
            }

            UdpClient client = null;
            try
            {
                client = new UdpClient(wPortNum);
                // Without this flag the socket refuses sends to a broadcast address.
                client.EnableBroadcast = true;

                // With ListenPort 5000, the payload is the UTF-8 bytes of "EUDC01:5000".
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes("EUDC01:" + wClientListen.ToString());
                client.Send(bytes, bytes.Length, wBroadCast, wServerListen);
                string wMessage = "外字リクエスト完了";
                Console.WriteLine(wMessage);
                wMessage += " 以下リクエスト経路";
                wMessage += "\n送信Port:" + wPortNum.ToString();
                wMessage += "\n→外字サーバ受信Port:" + wServerListen.ToString();
                wMessage += "\n→外字クライアント受信Port:" + wClientListen.ToString();
                if (eventLog1 != null)
                {
                    eventLog1.WriteEntry(wMessage+"\nリクエストUser："+Environment.UserName, System.Diagnostics.EventLogEntryType.Information, 4000);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Err: 送信できませんでした。");
                Console.WriteLine(e.Message);
            }
            finally
            {
                // Runs whether or not Send failed, releasing the bound local port.
                if (client != null) client.Close();
            }
        }
    }
}
