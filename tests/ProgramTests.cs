/*
 * Tests the program's data file, offline account, local browser listener, shutdown, about box,
 * string encryption, port-name scrambling and device bookkeeping, mostly through static state on
 * Program and Dep_Config. Tests that touch windows run their bodies inside UI.Run, and App.Reset
 * returns the shared data file to a known state before a test relies on it. Post is also used by
 * the other test classes: it writes a raw HTTP request to the listener's active port and returns
 * the reply as text. Every test class joins the "app" collection, so no two of them run at once
 * against the same statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace BraraTra.Tests
{
    /// <summary>
    /// The collection name ties this class to AppCollection below, whose settings keep it from
    /// running in parallel with other collections.
    /// </summary>
    [Collection("app")]
    public class ProgramTests
    {
        [Fact]
        public void DataFileOpensWithTablesAndKeepsTheOfflineAccount()
        {
            UI.Run(() =>
            {
                // The path is read from a private field of Dep_Config, so the check is on the file
                // the program actually opened.
                Assert.True(File.Exists(UI.Field<string>(typeof(Dep_Config), "config_file_path")));
                // The count reaches 3 only when user, device and sample are all present in
                // sqlite_master.
                Assert.Equal(3, App.Count("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name IN ('user', 'device', 'sample')"));

                App.Reset();
                // A null current user makes LoadConfigFile fall back to the offline account, which
                // sets both user and client token to "!local" and sync_enabled to 4.
                Dep_Config.currentuser = null;
                Dep_Config.LoadConfigFile();
                Assert.Equal("!local", Dep_Config.currentuser);
                Assert.Equal("!local", Dep_Config.clienttoken);
                Assert.Equal(4, Dep_Config.sync_enabled);

                Dep_Config.UserLogout();
                // After a logout, an empty current user survives the reload, so the fallback to
                // "!local" happens only when the user is null.
                Dep_Config.currentuser = "";
                Dep_Config.LoadConfigFile();
                Assert.Equal("", Dep_Config.currentuser);
            });
        }

        // header_length pads the header to that many bytes, its blank line not counted
        internal static string Post(string body, bool read_one_event = false, int header_length = 0)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Dep_Browser_Listener.active_port))
            {
                NetworkStream stream = client.GetStream();
                // Without a timeout, a listener that keeps the connection open and sends nothing
                // would block Read forever; with it, Read throws after 5 seconds.
                stream.ReadTimeout = 5000;
                // Content-Length uses body.Length in characters, which equals the byte count
                // because the request is encoded as ASCII below.
                string header = "POST / HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n";
                if (header_length > 0)
                    header += "X-Pad: " + new string('a', header_length - header.Length - 9) + "\r\n";
                byte[] request = Encoding.ASCII.GetBytes(header + "\r\n" + body);
                stream.Write(request, 0, request.Length);

                StringBuilder reply = new StringBuilder();
                byte[] buffer = new byte[4096];
                int read;
                // The loop ends only when the server closes the connection and Read returns 0. An
                // event stream stays open, which is why read_one_event breaks once "data: "
                // appears.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    reply.Append(Encoding.ASCII.GetString(buffer, 0, read));
                    // The whole reply so far is searched, so a "data: " split across two reads is
                    // still found.
                    if (read_one_event && reply.ToString().Contains("data: "))
                        break;
                }
                return reply.ToString();
            }
        }

        [Fact]
        public void ListenerAnswersOnlyARightKey()
        {
            UI.Run(() =>
            {
                App.Reset();
                // A negative active_port means no listener is bound yet. An earlier test may
                // already have started one.
                if (Dep_Browser_Listener.active_port < 0)
                    Assert.True(Dep_Browser_Listener.StartListener());

                // %21local is the URL-encoded offline token "!local", sent as the key.
                // read_one_event stops after the first event, because this stream never closes.
                string stream = Post("cmd=request_listener&key=%21local", true);
                Assert.Contains("Content-Type: text/event-stream", stream);
                Assert.Contains("event: device", stream);

                // A first long poll answers at once with an add event whose id list is empty.
                string poll = Post("cmd=request_long_poll&isFirst=true&key=%21local");
                Assert.Contains("200 OK", poll);
                Assert.Contains("data: {\"mode\":\"add\",\"id\":\"[]\"}", poll);

                // The blank line after a 256-byte header comes in the listener's second read
                Assert.Contains("data: {\"mode\":\"add\",\"id\":\"[]\"}", Post("cmd=request_long_poll&isFirst=true&key=%21local", false, 256));

                // A refused or unknown request still gets a reply, with no body
                Assert.Matches("^HTTP/1.1 200 OK\r?\nContent-length: 0\r?\n", Post("cmd=request_long_poll&isFirst=true&key=wrong"));
                // A body with a key but no cmd gets the same empty reply.
                Assert.Matches("^HTTP/1.1 200 OK\r?\nContent-length: 0\r?\n", Post("key=%21local"));
            });
        }

        [Fact]
        public void ShutdownRestartsOrEndsTheProgram()
        {
            UI.Run(() =>
            {
                form_generic_messagebox about = new form_generic_messagebox("Software information", "SELDELOR Renrirex Device Cloud " + Program.software_version);
                about.Show();
                // The box is registered so that shutdown can be seen disposing it.
                Program.active_messageboxes.Add(about);

                // With true, shutdown disposes and clears the message boxes and sets the private
                // restart flag, but leaves the database open and the listener running.
                Program.InitiateShutdown(true);
                Assert.True(about.IsDisposed);
                Assert.Empty(Program.active_messageboxes);
                Assert.True(UI.Field<bool>(typeof(Program), "restart_requested"));
                Assert.Equal(System.Data.ConnectionState.Open, App.Connection().State);
                Assert.False(Dep_Browser_Listener.initiate_shutdown);

                // Quitting leaves the windows to Application.Exit, which a hiding device window must not cancel
                form_device device_window = new form_device(DeviceWindowTests.Device("QUITDEV"));
                // Registering the window makes the quit path reach it. It is removed right after,
                // so later tests do not find it in the table.
                Program.active_device_forms["QUITDEV"] = device_window;
                Program.InitiateShutdown(false);
                Program.active_device_forms.Remove("QUITDEV");
                Assert.False(device_window.simply_hide);
                Assert.False(UI.Field<bool>(typeof(Program), "restart_requested"));
                // Only the quit path closes the connection and sets the listener's shutdown flag.
                Assert.Equal(System.Data.ConnectionState.Closed, App.Connection().State);
                Assert.True(Dep_Browser_Listener.initiate_shutdown);

                // The connection is reopened so that later tests in the collection find the data
                // file usable.
                Dep_Config.StartConnection();
            });
        }

        [Fact]
        public void AboutBoxShowsTheVersionAndItsButtonClosesIt()
        {
            UI.Run(() =>
            {
                ToolStripItem about = new ToolStripMenuItem("About");
                // MenuOptionClick is private and is invoked by name; the handler goes only by the
                // clicked item, here one whose text is "About".
                UI.Call(Program.active_form_sync, "MenuOptionClick", null, new ToolStripItemClickedEventArgs(about));

                // The newest message box is the last entry of active_messageboxes.
                form_generic_messagebox box = Program.active_messageboxes[Program.active_messageboxes.Count - 1];
                Assert.Equal("SELDELOR Renrirex Device Cloud " + Program.software_version + "\n" + Program.software_copyright, UI.Find<Label>(box, "label_message").Text);
                UI.Find<Button>(box, "button_close").PerformClick();
                Assert.True(box.IsDisposed);
                Assert.DoesNotContain(box, Program.active_messageboxes);
            });
        }

        [Fact]
        public void EncryptionRoundTripsAndTheFixedIVRepeats()
        {
            Dep_Config.currentuser = "ada@example.com";
            string fixed_once = Dep_AES_Encrypt.EncryptStringAES("Series A", true);
            Assert.Equal(fixed_once, Dep_AES_Encrypt.EncryptStringAES("Series A", true));
            // Without the flag, two encryptions of the same text differ, while the fixed IV above
            // gives equal outputs.
            Assert.NotEqual(Dep_AES_Encrypt.EncryptStringAES("Series A"), Dep_AES_Encrypt.EncryptStringAES("Series A"));
            Assert.Equal("Series A", Dep_AES_Encrypt.DecryptStringAES(fixed_once));
            Assert.Equal("Series A", Dep_AES_Encrypt.DecryptStringAES(Dep_AES_Encrypt.EncryptStringAES("Series A")));

            // Under another current user the same ciphertext no longer yields the plaintext, so
            // the key follows Dep_Config.currentuser.
            Dep_Config.currentuser = "someone@example.com";
            Assert.NotEqual("Series A", SafeDecrypt(fixed_once));
        }

        static string SafeDecrypt(string message)
        {
            // Any exception becomes null, so a wrong key counts as a mismatch whether decryption
            // throws or returns other text.
            try { return Dep_AES_Encrypt.DecryptStringAES(message); }
            catch (Exception) { return null; }
        }

        [Fact]
        public void PortScramblingFollowsItsChecksum()
        {
            // The expected strings are fixed pairs, checked as given. A three-character name
            // scrambles to empty.
            Assert.Equal("ACEFGHABCDD", Dep_Config.Scramble_SSID("ABCDEFGH"));
            Assert.Equal("", Dep_Config.Scramble_SSID("ABC"));
            Assert.Equal("abcd", Dep_Config.Unscramble_SSID("cbdabcdacdb"));
            // Changing only the first character of an accepted scrambled string makes
            // Unscramble_SSID return empty.
            Assert.Equal("", Dep_Config.Unscramble_SSID("xbdabcdacdb"));
        }

        [Fact]
        public void DeviceUptimeAndLampTimeRules()
        {
            Dep_Device_CCFv1 device = new Dep_Device_CCFv1(250, "TESTDEV");
            device.SetUptime("3600");
            // InRange with equal bounds is an exact check: after SetUptime("3600"), the two
            // readings differ by exactly 3600.
            Assert.InRange(device.GetUptime(true) - device.GetUptime(false), 3600, 3600);
            device.SetUptime("not a number");
            // An unparseable uptime leaves no difference between the two readings.
            Assert.Equal(device.GetUptime(false), device.GetUptime(true));

            // Reading an index from an empty lamp-time list gives -1.
            Assert.Equal(-1, device.GetLightTimeIndex(0));
            device.SetLightTime("null");
            Assert.Equal("[]", device.GetLightTime());
            device.SetLightTime("[5,6]");
            // Invalid JSON is ignored, so the earlier [5,6] stays.
            device.SetLightTime("not json");
            Assert.Equal(6, device.GetLightTimeIndex(1));
            Assert.Equal(-1, device.GetLightTimeIndex(2));
            device.SetLightTimeIndex(0, 20);
            // An index past the end is ignored; only the in-range write at 0 takes effect.
            device.SetLightTimeIndex(9, 20);
            Assert.Equal("[20,6]", device.GetLightTime());
            device.Dispose();
        }

        [Fact]
        public void DeviceManagerDropsADeviceWhosePortIsGone()
        {
            UI.Run(() =>
            {
                App.Reset();
                Dep_Device_CCFv1 device = new Dep_Device_CCFv1(251, "GONEDEV");
                List<short> states = new List<short>();
                // Every state change is recorded, so the assertion below proves that exactly one
                // change, to -1, was raised.
                device.DeviceStateChange += (sender, e) => states.Add(e.NewDeviceProperty);
                Program.active_device_manager.devices_valid.Add(device.device_id, device);

                // GONEDEV has no serial port behind it, so this rescan removes it from
                // devices_valid, but its row stays in the device table.
                Program.active_device_manager.InitializeDevices();

                Assert.False(Program.active_device_manager.devices_valid.ContainsKey("GONEDEV"));
                Assert.Equal(new List<short> { -1 }, states);
                Assert.Equal(1, App.Count("SELECT count(*) FROM device WHERE id = 'GONEDEV'"));
            });
        }
    }

    /// <summary>
    /// DisableParallelization stops this collection from running in parallel with any other
    /// collection.
    /// </summary>
    [CollectionDefinition("app", DisableParallelization = true)]
    public class AppCollection { }
}
