namespace NancyService
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.RaptorServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.RaptorServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // RaptorServiceProcessInstaller
            // 
            this.RaptorServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.RaptorServiceProcessInstaller.Password = null;
            this.RaptorServiceProcessInstaller.Username = null;
            this.RaptorServiceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.RaptorServiceProcessInstaller_AfterInstall);
            // 
            // RaptorServiceInstaller
            // 
            this.RaptorServiceInstaller.Description = "Evsalix Web Emulator for handheld scanner";
            this.RaptorServiceInstaller.DisplayName = "WebLinkPCServer";
            this.RaptorServiceInstaller.ServiceName = "WebLinkPCServer";
            this.RaptorServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.RaptorServiceProcessInstaller,
            this.RaptorServiceInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller RaptorServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller RaptorServiceInstaller;
    }
}
