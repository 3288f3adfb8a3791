using System.ServiceProcess;

namespace Ralroro.SyslogServer.Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SyslogServerService()
            };
            // Blocks until the service stops; works only when the Service Control Manager launches
            // the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
