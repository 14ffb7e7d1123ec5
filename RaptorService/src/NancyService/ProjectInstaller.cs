/*
 * Marked RunInstaller(true), so install tooling runs it. Its designer part builds the service and
 * process installers.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace NancyService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void RaptorServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
