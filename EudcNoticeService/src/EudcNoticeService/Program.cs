/*
 * Entry point: hands a single EudcNoticeService instance to ServiceBase.Run, which blocks while
 * the service control manager calls OnStart and OnStop.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace EudcNoticeService
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new EudcNoticeService() 
			};
            ServiceBase.Run(ServicesToRun);
         }
    }
}
