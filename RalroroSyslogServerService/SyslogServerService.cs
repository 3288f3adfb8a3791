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
            // A failed Init or Start is logged, what it started is stopped, and the error is thrown
            // on, so the service does not report running.
            try
            {
                Console.WriteLine("Starting core");
                Core.Core.Init();
                Core.Core.Start();
            }
            catch (Exception ex)
            {
                Core.Log.Fatal("Service OnStart: {0}", ex);
                OnStop();
                throw;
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
                Core.Log.Fatal("Service OnStop: {0}", ex);
            }
        }
    }
}
