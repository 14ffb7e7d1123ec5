using System.Net;
using Newtonsoft.Json;
using RaptorCommon;
using RaptorPipes;
using Xunit;

namespace Tests
{
    [Collection("service")]
    public class TrayTests
    {
        private readonly ServiceFixture _service;

        public TrayTests(ServiceFixture service) { _service = service; }

        /// <summary>
        /// With no tray app on the pipe, a launch package is logged as not sent, and
        /// PUT /api/v1/traycommand answers 200; a tray's pipe that never connected disconnects.
        /// </summary>
        [Fact]
        public void TrayLinkWithoutTray()
        {
            global::RaptorService.RaptorService.GetInstance().SendLaunchPackage(new LaunchPackage
                { ProgramDirectory = "dir", ProgramName = "setup.exe", Arguments = "/s", PackageType = LaunchPackage.PackageTypes.UpdateInstall });
            Assert.Contains(_service.Log.GetEvents(), e => e.RenderedMessage == "No tray app connected, not sent: LaunchInstaller dir^dir^setup.exe^/s^UpdateInstall");
            string json = JsonConvert.SerializeObject(new TrayCommand { command = PipeCommands.APP_COMMAND_LED, message = "on" });
            var response = _service.Send("PUT", "/api/v1/traycommand", json);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", _service.Text(response));
            new ClientPipe(".", "NoSuchPipe").Disconnect();
        }
    }
}
