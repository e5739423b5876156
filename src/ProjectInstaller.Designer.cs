using System.Configuration.Install;

namespace RalnoTix
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        #region Component Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            this.ZENTARAProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.ZENTARAInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // ZENTARAProcessInstaller1
            // 
            this.ZENTARAProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.ZENTARAProcessInstaller1.Password = null;
            this.ZENTARAProcessInstaller1.Username = null;
            // 
            // ZENTARAInstaller1
            // 
            this.ZENTARAInstaller1.Description = "ZENTARA Kusari Service";
            this.ZENTARAInstaller1.ServiceName = "RalnoTix";
            this.ZENTARAInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            //      
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.ZENTARAProcessInstaller1,
            this.ZENTARAInstaller1});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller ZENTARAProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller ZENTARAInstaller1;
    }
}
