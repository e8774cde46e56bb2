namespace ServiceHoaDonDauVao
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessIns = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceIns = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessIns
            // 
            this.serviceProcessIns.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessIns.Password = null;
            this.serviceProcessIns.Username = null;
            // 
            // serviceIns
            // 
            this.serviceIns.ServiceName = "BELREVAN-HoaDonDauVao";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessIns,
            this.serviceIns});
        }

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessIns;
        private System.ServiceProcess.ServiceInstaller serviceIns;
    }
}
