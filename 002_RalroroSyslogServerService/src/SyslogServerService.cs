using System;
using System.ServiceProcess;

namespace Ralroro.SyslogServer.Service
{
    public partial class SyslogServerService : ServiceBase
    {
        public SyslogServerService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // OnStart always returns normally, so Windows reports the service running even if Init
            // or Start failed.
            try
            {
                Console.WriteLine("Starting core");
                Core.Core.Init();
                Core.Core.Start();
            }
            catch (Exception ex)
            {
                Console.WriteLine("FATAL: Service OnStart: " + ex);
            }
        }

        protected override void OnStop()
        {
            
            // Stop failures are only logged; the service still stops.
            try
            {
                Core.Core.Stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("FATAL: Service OnStop: " + ex);
            }
        }
    }
}
