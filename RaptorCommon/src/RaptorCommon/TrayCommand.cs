/*
 * Sends a command and message to the local server's tray command endpoint and returns its reply.
 */
using Newtonsoft.Json;
using RestSharp;
using RaptorPipes;

namespace RaptorCommon
{
    public class TrayCommand
    {
        public PipeCommands command;
        public string message;

        /// <summary>
        /// Serializes the command and message to JSON and sends them as a PUT. It returns the
        /// PipeCommand from a 200 reply, and null for any other status, including no reply within
        /// the timeout.
        /// </summary>
        public static RaptorPipes.PipeCommand SendMessage(PipeCommands pcmd, string message="")
        {

            TrayCommand msg = new TrayCommand();
            msg.command = pcmd;
            msg.message = message;

            string data = JsonConvert.SerializeObject(msg);

            var request = new RestRequest(Method.PUT);
            request.AddParameter("text/json", data, ParameterType.RequestBody);
            ConfigManager config = new ConfigManager();
            // Each send reads the config file again, and may create it on first run, to learn the
            // current port.
            config.LoadConfig();
            string port = "8090";
            // An empty or missing CurrentServerPort falls back to port 8090.
            if (config.config.CurrentServerPort != null && config.config.CurrentServerPort.Length > 0)
            {
                port = config.config.CurrentServerPort;
            }
            var locclient = new RestClient("http://localhost:" + port + "/api/v1/traycommand");
            locclient.Timeout = 100; // wait only 100ms for reply
            IRestResponse response = locclient.Execute(request);
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<PipeCommand>(response.Content);
            }
            else
            {
                return null;
            }


        }

    }
}
