using CoreScanner;
using RaptorCommon;
using RaptorService;
using System;
using System.Windows.Forms;
using RaptorPipes;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Runtime.CompilerServices;
using log4net;

namespace RaptorService
{
    public class MockService : IRaptorService
    {
        /// <summary>
        /// Created with the service, so the mock topology and attribute settings load at that
        /// point; GetScanner returns this same instance on every call.
        /// </summary>
        private MockDevice core_scanner = new MockDevice();

        /// <summary>
        /// Has no setter, so it stays false.
        /// </summary>
        public Boolean PipeConnected { get; }
        
        public CCoreScanner GetScanner()
        {
            return core_scanner;
        }

        public void SendMessage(PipeCommands pcmd, string message = "")
        {

        }

        public Boolean ServerRunning { get; private set; }

        public event EventHandler<RaptorPipes.ScannerInstallEventArgs> InstallerStartedEvent;
        public event EventHandler<RaptorPipes.ScannerInstallEventArgs> InstallerCompletedEvent;
        public event EventHandler<System.EventArgs> GotConnectionEvent;

        public void StartRaptor(string[] args)
        {
            ServerRunning = true;
        }
        public void StopRaptor(bool restart = false)
        {

        }

        public void SendLaunchPackage(LaunchPackage package)
        {
            throw new NotImplementedException();
        }

        public ITrayCommunicator GetCommunicator()
        {
            throw new NotImplementedException();
        }
    }
}
