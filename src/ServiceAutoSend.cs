/*
 * Windows service that runs Bus import passes on a thread-pool timer until it is stopped.
 */
using System.Configuration;
using System.ServiceProcess;
using System.Threading;

namespace ServiceHoaDonDauVao
{
    public partial class ServiceAutoSend : ServiceBase
    {
        private Job _DetectJob = null;
        private Timer _DetectTimer = null;
        private TimerCallback _DetectDelegate = null;

        public ServiceAutoSend()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The setting is in minutes, so 5 gives 300000 ms. A missing value makes int.Parse
            // throw and the start fail, and values above 35791 overflow the int product.
            int timer_reload = int.Parse(ConfigurationManager.AppSettings["timer_reload"]) * 1000 * 60; //Số phút
            _DetectJob = new Bus();
            _DetectDelegate = _DetectJob.Execute;
            // The first pass runs one second after start, then one every period; when a pass runs
            // longer than the period, the next callback waits on the lock in Bus.
            _DetectTimer = new Timer(_DetectDelegate, this, 1000, timer_reload);
        }

        protected override void OnStop()
        {
            // No pass starts after the stop request; OnStart makes a new timer.
            if (_DetectTimer != null)
                _DetectTimer.Dispose();
        }
    }
}
