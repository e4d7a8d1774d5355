/*
 * Drives sign-in, the status window's connection and sync checks, two-way sync between data files,
 * and the listener's key hand-out against in-process fake servers. CloudServer and ScriptedServer
 * are disposable and serve only inside their using blocks, so the checks after a block see no
 * server. Most steps start asynchronous work and then either call UI.Pump with a condition, which
 * keeps the message loop running until the condition holds, or UI.Wait to block on a task. The
 * helpers reach private labels and handlers of form_sign_in and the sync window by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BraraTra.Tests
{
    [Collection("app")]
    public class ServerTests
    {
        static string ErrorText(form_sign_in form)
        {
            return UI.Field<Label>(form, "label_error").Text;
        }

        static void Submit(form_sign_in form, string field, string text)
        {
            UI.Find<TextBox>(form, field).Text = text;
            // UserSubmit is private and is invoked as the submit button would invoke it, right
            // after the field is filled.
            UI.Call(form, "UserSubmit", null, EventArgs.Empty);
        }

        [Fact]
        public void SignInChecksEmailThenPasswordAndStoresTheSession()
        {
            UI.Run(() =>
            {
                using (CloudServer server = new CloudServer())
                {
                    App.Reset();
                    form_sign_in form = new form_sign_in();
                    form.Show();

                    // A lone space counts as an empty email and is rejected before any server
                    // call.
                    Submit(form, "value_username", " ");
                    Assert.Equal("Email cannot be empty!", ErrorText(form));
                    Submit(form, "value_username", "nobody@example.com");
                    // The email lookup is asynchronous, so the loop is pumped until the error text
                    // arrives.
                    UI.Pump(() => ErrorText(form).StartsWith("Email does not exist."));
                    // Pressed twice before the lookup returns: the password step opens once and stays
                    Submit(form, "value_username", CloudServer.email);
                    UI.Call(form, "UserSubmit", null, EventArgs.Empty);
                    // Left reaching 113 marks the password panel's finished position.
                    UI.Pump(() => UI.Field<System.Windows.Forms.Panel>(form, "panel_pass").Left == 113);
                    UI.Idle(500);
                    // Half a second later the panel is still at 113, so the second press did not
                    // move it again.
                    Assert.Equal(113, UI.Field<System.Windows.Forms.Panel>(form, "panel_pass").Left);

                    // An empty password is rejected locally, without a call.
                    Submit(form, "value_password", "");
                    Assert.Equal("Password cannot be empty!", ErrorText(form));
                    Submit(form, "value_password", "wrong");
                    UI.Pump(() => ErrorText(form).StartsWith("Password is incorrect."));
                    Submit(form, "value_password", CloudServer.password);
                    // On success the form's first control shows the syncing message, and the form
                    // then disposes itself.
                    UI.Pump(() => form.Controls.Count > 0 && form.Controls[0].Text == "Login was successful, syncing...");
                    UI.Pump(() => form.IsDisposed);

                    Assert.Equal(CloudServer.email, Dep_Config.currentuser);
                    // The session is stored as the current user plus one active user row for that
                    // email.
                    Assert.Equal(1, App.Count("SELECT count(*) FROM user WHERE active = TRUE AND user = '" + CloudServer.email + "'"));
                }

                // A server that answers with an error page, and a sync reply that lacks its fields
                string account = "<html>Service error</html>";
                // The lambda reads account on every request, so the reassignment below changes
                // later fetch-user replies. Sync gets an empty object, and every other path gets
                // an HTML error page.
                using (new ScriptedServer(path => path.EndsWith("fetch-user") ? account : path.EndsWith("sync") ? "{}" : "<html>Service error</html>"))
                {
                    App.Reset();
                    form_sign_in form = new form_sign_in();
                    form.Show();
                    Submit(form, "value_username", CloudServer.email);
                    // An HTML reply to the email lookup surfaces as GenericAPIFailure.
                    UI.Pump(() => ErrorText(form) == Dep_Server_APIs.GenericAPIFailure);

                    // Now the lookup returns JSON naming the account, so the email step passes.
                    // The password call still gets the error page and fails.
                    account = "{\"response\":\"" + CloudServer.email + "\"}";
                    Submit(form, "value_username", CloudServer.email);
                    UI.Pump(() => UI.Field<System.Windows.Forms.Panel>(form, "panel_pass").Left == 113);
                    Submit(form, "value_password", CloudServer.password);
                    UI.Pump(() => ErrorText(form) == Dep_Server_APIs.GenericAPIFailure);

                    // LoginSuccess is called directly; even with a sync reply lacking its fields,
                    // the form still closes.
                    UI.Call(form, "LoginSuccess");
                    UI.Pump(() => form.IsDisposed);
                }
            });
        }

        static string Text(string label)
        {
            return UI.Field<Label>(Program.active_form_sync, label).Text;
        }

        // Runs the status window's connection check from a cleared state
        static void CheckConnection()
        {
            // The labels are cleared first, so the Pump conditions can succeed only on text
            // written by this check.
            UI.Field<Label>(Program.active_form_sync, "label_status_server_conn_val").Text = "";
            UI.Field<Label>(Program.active_form_sync, "label_login_status").Text = "";
            Program.active_form_sync.CheckConnectionState();
        }

        static void ServerTick()
        {
            // The private timer handler is invoked directly, so the test does not wait for the
            // timer.
            UI.Call(Program.active_form_sync, "StatusServerTick", null, EventArgs.Empty);
        }

        [Fact]
        public void StatusWindowChecksTheStoredAccountAndSignsOutAnUnknownToken()
        {
            UI.Run(() =>
            {
                using (CloudServer server = new CloudServer())
                {
                    server.SignIn();
                    CheckConnection();
                    // The check is asynchronous; the login label is written along with the
                    // connection label.
                    UI.Pump(() => Text("label_status_server_conn_val") == "Connected to SELDELOR Renrirex    ✔");
                    Assert.Equal("Logged in as Ada Lovelace (ada@example.com)", Text("label_login_status"));
                    ServerTick();
                    Assert.Equal("Syncing    ✔", Text("label_status_syncing"));
                }

                // A new CloudServer does not know the token stored by the first one's sign-in.
                using (CloudServer restarted = new CloudServer())
                {
                    CheckConnection();
                    // An unknown token signs the user out: the status reads "Not signed in.", a
                    // sign-in window opens, and no active user row remains.
                    UI.Pump(() => Text("label_login_status") == "Not signed in.");
                    Form sign_in = UI.Field<Form>(Program.active_form_sync, "form_active_signin");
                    Assert.NotNull(sign_in);
                    Assert.Equal(0, App.Count("SELECT count(*) FROM user WHERE active = TRUE"));
                    sign_in.Close();
                }
            });
        }

        [Fact]
        public void LostServerAndTooOldSoftwareStopSyncing()
        {
            UI.Run(() =>
            {
                using (CloudServer server = new CloudServer())
                    server.SignIn();

                Assert.False(UI.Wait(Dep_Server_Polling.CheckServerStatus()));
                // The timer object is captured before the check, since the check replaces it.
                System.Windows.Forms.Timer device_timer = UI.Field<System.Windows.Forms.Timer>(Program.active_form_sync, "timer_device_status");
                CheckConnection();
                UI.Pump(() => Text("label_status_server_conn_val") == "Service unavailable    ✘");
                // The check starts device polling again in place of the earlier timer
                Assert.False(device_timer.Enabled);
                ServerTick();
                Assert.Equal("Not syncing, server unavailable    ✘", Text("label_status_syncing"));

                using (CloudServer newer = new CloudServer("2.0.0"))
                {
                    // sync_enabled is set to 1 and the login refreshed, so the connection check
                    // runs against the newer server version "2.0.0".
                    Dep_Config.sync_enabled = 1;
                    Dep_Config.UserLogin();
                    CheckConnection();
                    // A required update shows up as sync_enabled 3, and the tick then reports it.
                    UI.Pump(() => Dep_Config.sync_enabled == 3);
                    ServerTick();
                    Assert.Equal("Not syncing, software update required    ✘", Text("label_status_syncing"));
                }
            });
        }

        static List<string> Samples(string device)
        {
            // The rows are formatted and sorted, so list comparisons do not depend on the order
            // they are returned in.
            return Dep_Config.RetrieveSampleData(device).Select(s => s["Series"] + "/" + s["Sample"] + "=" + s["Reading"]).OrderBy(s => s).ToList();
        }

        [Fact]
        public void SyncCarriesSamplesEditsAndDeletesBetweenDataFiles()
        {
            UI.Run(() =>
            {
                // The first file's path is kept, so the finally block can always switch back to
                // it.
                string first_file = UI.Field<string>(typeof(Dep_Config), "config_file_path");
                // A unique temporary file gives a second, empty data file for the same account.
                string second_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".seldelor");
                using (CloudServer server = new CloudServer())
                {
                    try
                    {
                        server.SignIn();
                        // The default reading is 2500, as the pull into the second file shows.
                        Assert.True(App.SaveReading("DEV1", "Series A", "online"));
                        // This row is saved while sync_enabled is 4; once sync is set back to 1,
                        // the next sync still sends it.
                        Dep_Config.sync_enabled = 4;
                        Assert.True(App.SaveReading("DEV1", "Series A", "offline", "1800"));
                        Dep_Config.sync_enabled = 1;
                        // ContinueWith(t => true) lets Wait return even when the sync task faults,
                        // so each check afterwards looks only at the data.
                        UI.Wait(Dep_Server_Polling.SyncWithLive(CancellationToken.None).ContinueWith(t => true));
                        // The token is kept to confirm that it is stored per data file and
                        // restored on reload.
                        string first_token = Dep_Config.servertoken;

                        App.UseDataFile(second_file);
                        server.SignIn();
                        UI.Wait(Dep_Server_Polling.SyncWithLive(CancellationToken.None).ContinueWith(t => true));
                        // Signing in on the second file and syncing pulls both rows written from
                        // the first.
                        Assert.Equal(new List<string> { "Series A/offline=1800", "Series A/online=2500" }, Samples("DEV1"));

                        var rows = Dep_Config.RetrieveSampleData("DEV1");
                        var offline = rows.First(r => r["Sample"] == "offline");
                        // An edit must name the row's current HiddenID as verify; this one renames
                        // the sample to "renamed".
                        Assert.True(UI.Wait(Dep_Config.UpdateSampleEntry(new Dep_Device() { device_id = "DEV1" }, new Dictionary<string, string>() { { "series", "Series A" }, { "sample", "offline" }, { "verify", offline["HiddenID"] } }, new Dictionary<string, string>() { { "sampleName", "renamed" } })));
                        // true asks for a delete; no verify is needed to remove the online sample.
                        Assert.True(UI.Wait(Dep_Config.UpdateSampleEntry(new Dep_Device() { device_id = "DEV1" }, new Dictionary<string, string>() { { "series", "Series A" }, { "sample", "online" } }, null, true)));

                        App.UseDataFile(first_file);
                        Dep_Config.LoadConfigFile();
                        Assert.Equal(first_token, Dep_Config.servertoken);
                        UI.Wait(Dep_Server_Polling.SyncWithLive(CancellationToken.None).ContinueWith(t => true));
                        // The first file picks up both the rename and the delete from the server.
                        Assert.Equal(new List<string> { "Series A/renamed=1800" }, Samples("DEV1"));

                        // An edit and a series rename here, then the other file deletes that series:
                        // this file's older rows must not bring it back. last_changed and the sync
                        // time are compared by the second
                        UI.Idle(1100);
                        // Only device_id is read from this device object by the update calls here.
                        Dep_Device device = new Dep_Device() { device_id = "DEV1" };
                        string renamed = Dep_Config.RetrieveSampleData("DEV1")[0]["HiddenID"];
                        Assert.True(UI.Wait(Dep_Config.UpdateSampleEntry(device, new Dictionary<string, string>() { { "series", "Series A" }, { "sample", "renamed" }, { "verify", renamed } }, new Dictionary<string, string>() { { "exp_misc", "edited" } })));
                        // Mode 4 renames the series to "Series B".
                        Assert.True(UI.Wait(Dep_Config.UpdateSeriesEntry(device, "Series A", 4, "Series B")));

                        App.UseDataFile(second_file);
                        Dep_Config.LoadConfigFile();
                        UI.Wait(Dep_Server_Polling.SyncWithLive(CancellationToken.None).ContinueWith(t => true));
                        // The second file receives the rename together with the edited row.
                        Assert.Equal(new List<string> { "Series B/renamed=1800" }, Samples("DEV1"));
                        // Deleted while this file's sync is off, later than the rename: its next sync carries it
                        UI.Idle(1100);
                        Dep_Config.sync_enabled = 4;
                        // Mode 5 deletes the series, here while sync is 4, so the change waits for
                        // this file's next sync.
                        Assert.True(UI.Wait(Dep_Config.UpdateSeriesEntry(device, "Series B", 5)));

                        // The second file is synced first to send the delete, then the first file
                        // receives it; both end up with no rows for DEV1.
                        foreach (string file in new[] { second_file, first_file })
                        {
                            App.UseDataFile(file);
                            Dep_Config.LoadConfigFile();
                            UI.Wait(Dep_Server_Polling.SyncWithLive(CancellationToken.None).ContinueWith(t => true));
                            Assert.Empty(Samples("DEV1"));
                        }
                    }
                    finally
                    {
                        // Switching back here keeps later tests on the original data file even
                        // when an assertion fails.
                        App.UseDataFile(first_file);
                    }
                }
            });
        }

        [Fact]
        public void CancelledOrDisabledSyncSendsNothing()
        {
            UI.Run(() =>
            {
                using (CloudServer server = new CloudServer())
                {
                    server.SignIn();
                    App.SaveReading("DEV1", "Series A", "kept");

                    CancellationTokenSource cancelled = new CancellationTokenSource();
                    cancelled.Cancel();
                    // A token that is already cancelled makes the sync do nothing, so no last sync
                    // id is recorded.
                    UI.Wait(Dep_Server_Polling.SyncWithLive(cancelled.Token).ContinueWith(t => true));
                    Assert.Equal(0, Dep_Config.RetrieveLastSyncID());

                    ToolStripItem disable = new ToolStripMenuItem("Disable syncing");
                    // The private menu handler is called with a "Disable syncing" item, as a click
                    // on it would.
                    UI.Call(Program.active_form_sync, "MenuOptionClick", null, new ToolStripItemClickedEventArgs(disable));
                    ServerTick();
                    Assert.Equal("Not syncing, user disabled", Text("label_status_syncing"));
                    // While syncing is disabled, a sync still records nothing.
                    UI.Wait(Dep_Server_Polling.SyncWithLive(CancellationToken.None).ContinueWith(t => true));
                    Assert.Equal(0, Dep_Config.RetrieveLastSyncID());

                    Dep_Config.sync_enabled = 1;
                    UI.Wait(Dep_Server_Polling.SyncWithLive(CancellationToken.None).ContinueWith(t => true));
                    // Once sync is set back to 1, the same call records a sync id.
                    Assert.NotEqual(0, Dep_Config.RetrieveLastSyncID());
                }
            });
        }

        [Fact]
        public void ServerCallsFailEmptyAndOfflineChangesStayLocal()
        {
            UI.Run(() =>
            {
                // With no server running, CallAPI returns an empty string rather than failing.
                Assert.Equal("", UI.Wait(Dep_Server_APIs.CallAPI("https://devices.vendor.example/api/status", new Dictionary<string, string>(), 0)));
                using (CloudServer server = new CloudServer())
                    Assert.Equal("", UI.Wait(Dep_Server_APIs.CallAPI("https://devices.vendor.example/api/no-such-call", new Dictionary<string, string>(), 0)));

                // No server answers, yet offline and disabled states keep the change locally
                App.Reset();
                Assert.True(UI.Wait(Dep_Server_Polling.RegisterData(new Dictionary<string, string>() { { "mode", "3" } })));
                Dep_Config.sync_enabled = 1;
                Assert.False(UI.Wait(Dep_Server_Polling.RegisterData(new Dictionary<string, string>() { { "mode", "3" } })));
            });
        }

        [Fact]
        public void ListenerHandsTheVerificationCodeOnlyToTheSignedInUser()
        {
            UI.Run(() =>
            {
                using (CloudServer server = new CloudServer())
                {
                    server.SignIn();
                    // The listener may already be bound from another test; it is started only if
                    // not.
                    if (Dep_Browser_Listener.active_port < 0)
                        Assert.True(Dep_Browser_Listener.StartListener());

                    string reply = ProgramTests.Post("cmd=request_key&param=" + Uri.EscapeDataString(CloudServer.email));
                    // For the signed-in email, the verification code is the last line of the
                    // reply.
                    Assert.EndsWith("\n" + Dep_Browser_Listener.browser_verification_code, reply.TrimEnd());
                    // Any other email gets an empty 200 reply without the code.
                    Assert.Matches("^HTTP/1.1 200 OK\r?\nContent-length: 0\r?\n", ProgramTests.Post("cmd=request_key&param=someone%40example.com"));
                }
            });
        }
    }
}
