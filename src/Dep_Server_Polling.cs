using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraraTra
{
    class Dep_Server_Polling
    {
        private const string api_url = "https://devices.vendor.example/api/";

        /// <summary>
        /// Calls one API path with the server token as q. Returns null when the call fails, the
        /// reply is not a JSON object or it carries an "error" key.
        /// </summary>
        private static async Task<JObject> CallServer(string path, Dictionary<string, string> parameters, int timeout = 0)
        {
            parameters["q"] = Dep_Config.servertoken;

            string reply = await Dep_Server_APIs.CallAPI(api_url + path, parameters, timeout);
            if (reply.Length == 0)
                return null;

            try
            {
                JObject json = JObject.Parse(reply);
                return json.ContainsKey("error") ? null : json;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when the server answers. A server that no longer serves this software version sets
        /// the "software update required" state and counts as unavailable.
        /// </summary>
        public static async Task<bool> CheckServerStatus()
        {
            JObject reply = await CallServer("status", new Dictionary<string, string>() { { "v", Program.software_version } }, (int)Program.server_timeouts.LOGIN_CHECK);
            if (reply == null)
                return false;

            Version min_version;
            if (Version.TryParse((string)reply["min_version"], out min_version) && new Version(Program.software_version) < min_version)
            {
                Console.WriteLine("Server requires version " + min_version);
                Dep_Config.sync_enabled = 3;
                return false;
            }

            return true;
        }

        // While sync is not on, the change stays in the data file and the next sync carries it
        public static async Task<bool> RegisterDevice(Dep_Device device)
        {
            if (Dep_Config.sync_enabled != 1)
                return true;

            return await CallServer("register-device", new Dictionary<string, string>()
            {
                { "id", device.device_id },
                { "name", device.device_name },
                { "type", device.device_type },
                { "usage", device.GetUptime(true).ToString() },
                { "light", device.GetLightTime() },
            }) != null;
        }

        public static async Task<bool> RegisterVerifyToken()
        {
            return await CallServer("register-verify", new Dictionary<string, string>() { { "code", Dep_Browser_Listener.browser_verification_code } }) != null;
        }

        public static async Task<bool> RegisterLocalPort()
        {
            string port = Dep_Config.Scramble_SSID(Dep_Browser_Listener.active_port.ToString());
            if (port.Length == 0)
                return false;

            return await CallServer("register-port", new Dictionary<string, string>() { { "port", port } }) != null;
        }

        public static async Task<bool> RegisterData(Dictionary<string, string> payload_info)
        {
            if (Dep_Config.sync_enabled != 1)
                return true;

            return await CallServer("register-data", new Dictionary<string, string>(payload_info)) != null;
        }

        /// <summary>
        /// Sends the rows changed since the last sync, pushes the ones the server asks for, applies
        /// the changes made elsewhere and records the new sync time and id. Skipped while the user
        /// disabled syncing; stops between steps once the token is cancelled.
        /// </summary>
        public static async Task SyncWithLive(CancellationToken token)
        {
            if (Dep_Config.sync_enabled == 5)
                return;

            Dictionary<string, List<string>> changed = Dep_Config.RetrieveLastUnSync(Dep_Config.RetrieveLastSyncTime());

            JObject reply = await CallServer("sync", new Dictionary<string, string>()
            {
                { "rows", JsonConvert.SerializeObject(changed) },
                { "sync_id", Dep_Config.RetrieveLastSyncID().ToString() },
            });
            if (reply == null || token.IsCancellationRequested)
                return;

            int sync_id = (int)reply["sync_id"];

            List<List<string>> push = new List<List<string>>();
            foreach (string verify in reply["request"].ToObject<List<string>>())
            {
                string row = Dep_Config.RetrieveSyncPush(verify);
                if (row.Length > 0)
                    push.Add(JsonConvert.DeserializeObject<List<string>>(row));
            }

            if (push.Count > 0)
            {
                JObject pushed = await CallServer("sync-push", new Dictionary<string, string>() { { "rows", JsonConvert.SerializeObject(push) } });
                if (pushed == null || token.IsCancellationRequested)
                    return;

                // The pushed rows are in the server's log now too
                sync_id = (int)pushed["sync_id"];
            }

            var changes = reply["changes"].ToObject<Dictionary<string, List<Dictionary<string, Dictionary<string, string>>>>>();
            if (token.IsCancellationRequested || !Dep_Config.UpdateFromSync(changes))
                return;

            Dep_Config.UpdateLastSyncTime();
            Dep_Config.UpdateLastSyncID(sync_id);
        }
    }
}
