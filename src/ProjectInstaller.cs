/*
 * RunInstaller(true) lets install tools find this installer; InitializeComponent registers the
 * service to run under LocalSystem.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace ServiceHoaDonDauVao
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
