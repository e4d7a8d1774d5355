using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Timers;

namespace BraraTra
{
    /// <summary>
    /// This form handles the syncer in the system tray along with the device explorer viewer.
    /// </summary>
    public partial class form_syncer : Form
    {
        /// <summary>
        /// The currently active signin form.
        /// </summary>
        private Form form_active_signin;
        /// <summary>
        /// The context menu strip.
        /// </summary>
        private ContextMenuStrip cms_main;
        /// <summary>
        /// The server polling timer.
        /// </summary>
        private System.Windows.Forms.Timer timer_server_status;
        /// <summary>
        /// The device syncing timer.
        /// </summary>
        private System.Windows.Forms.Timer timer_device_status;
        /// <summary>
        /// How long the server has been up since the syncer started.
        /// </summary>
        private float uptime_server;
        /// <summary>
        /// Force close the signin window.
        /// </summary>
        private bool flag_force_close_signin;
        /// <summary>
        /// Is the core processor restarting.
        /// </summary>
        private bool flag_is_restart;
        /// <summary>
        /// Light gray color.
        /// </summary>
        private Color light_gray = Color.FromArgb(239, 239, 239);
        /// <summary>
        /// Dark gray color.
        /// </summary>
        private Color dark_gray = Color.FromArgb(175, 175, 175);
        /// <summary>
        /// A list of device id's and respective device names that are valid.
        /// </summary>
        private Dictionary<string, string> status_device_list_valid = new Dictionary<string, string>();

        /// <summary>
        /// Initializes the syncer client.
        /// </summary>
        public form_syncer()
        {
            // InitializeComponent must run first, because DrawFormBorder sizes its bitmaps from
            // pb_bg_core and pb_menu, which exist only after it.
            InitializeComponent();
            DrawFormBorder();
            // InitializeMenu has to come before the first MenuGenerate call below, since
            // MenuGenerate does nothing while cms_main is still null.
            InitializeMenu();

            // Set the notify icon's text.
            notify_core.Text = Program.software_version;
            // Add an event handler to when the system icon is clicked.
            notify_core.Click += NotifyCoreClick;
            // Add an event handler to the deactivate event for when focus is lost.
            Deactivate += Form_syncer_Deactivate;
            // Add an event handler for when the core device manager program is closed.
            FormClosing += CleanUpForm;

            // Add mouse hover / clicked event handlers for visual effects.
            pb_menu.MouseEnter += MenuMouseEnter;
            pb_menu.MouseLeave += MenuMouseLeave;
            pb_menu.MouseClick += MenuMouseClick;

            // This is the starting menu before the connection state is known;
            // SetConnectionStatusUI replaces it once CheckConnectionState settles.
            MenuGenerate(new List<string> { "About", "Help", "-", "Quit" });

            // Check the user's connection state.
            CheckConnectionState();
        }

        /// <summary>
        /// Draws out the details of the main form.
        /// </summary>
        private void DrawFormBorder()
        {
            // Set the backcolors of the login status boxes.
            linklabel_sign_in.BackColor = light_gray;
            label_login_status.BackColor = light_gray;
            label_login_status.ForeColor = Color.FromArgb(85, 85, 85);

            // The bitmap matches pb_bg_core, which is docked to fill the 360x400 client area.
            Bitmap bitmap = new Bitmap(pb_bg_core.Width, pb_bg_core.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Pen border_light = new Pen(new SolidBrush(Color.FromArgb(0, 78, 140)));
                // DrawRectangle covers width + 1 pixels, so Width - 1 keeps the right and bottom
                // border edges inside the bitmap.
                g.DrawRectangle(border_light, 0, 0, pb_bg_core.Width - 1, pb_bg_core.Height - 1);
                g.FillRectangle(new SolidBrush(light_gray), 1, 1, pb_bg_core.Width - 2, 40);
                // The header strip fills rows 1 to 40 behind the login text and pb_menu, and this
                // divider closes it at y = 40.
                g.DrawLine(new Pen(dark_gray, 1), new Point(1, 40), new Point(pb_bg_core.Width - 2, 40));
                // The divider at y = 225 sits between the device panel, which ends at 152 + 68 =
                // 220, and the "Latest Readings" heading at 234.
                g.DrawLine(new Pen(dark_gray, 1), new Point(1, 225), new Point(pb_bg_core.Width - 2, 225));
            }
            pb_bg_core.Image = bitmap;

            Bitmap bitmap2 = new Bitmap(pb_menu.Width, pb_menu.Height);
            using (Graphics g = Graphics.FromImage(bitmap2))
            {
                Brush solid_brush = new SolidBrush(Color.FromArgb(155, 17, 17, 17));
                Pen solid_pen = new Pen(solid_brush);
                // Three 3 px dots at x = 18.5 are centred in the 40 px wide pb_menu (18.5 + 1.5 =
                // 20), 6 px apart, forming a vertical menu glyph.
                g.FillEllipse(solid_brush, new RectangleF(18.5f, 12.5f, 3, 3));
                g.FillEllipse(solid_brush, new RectangleF(18.5f, 18.5f, 3, 3));
                g.FillEllipse(solid_brush, new RectangleF(18.5f, 24.5f, 3, 3));
            }
            pb_menu.Image = bitmap2;
            // This matches light_gray so the glyph blends into the header; MenuMouseLeave restores
            // it.
            pb_menu.BackColor = light_gray;
        }

        /// <summary>
        /// Hides the actual form window if the form loses focus and is deactivated.
        /// </summary>
        /// <param name="sender">The object that fired the event (Form).</param>
        /// <param name="e">Event arguments.</param>
        private void Form_syncer_Deactivate(object sender, EventArgs e)
        {
            // The window acts as a tray popup, so any loss of focus hides it, including when
            // another window such as the sign-in form takes focus.
            Hide();
        }

        /// <summary>
        /// Shows the main form on the bottom right.
        /// </summary>
        /// <param name="sender">The object that fired the event (NotifyIcon).</param>
        /// <param name="e">Event arguments.</param>
        private void NotifyCoreClick(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            Show();
            Activate();

            // Each branch puts the form 10 px inside one corner of the primary working area. For
            // example, with a working area right edge of 1920 and Width 360, Left becomes 1550. If
            // no branch matches, the position stays as it was.
            TaskBarQuery.RECT results = TaskBarQuery.FetchTaskBarProperties();
            if (results.Top != 0)
            {
                Left = (Screen.PrimaryScreen.WorkingArea.Right - Width - 10);
                Top = (Screen.PrimaryScreen.WorkingArea.Bottom - Height - 10);
            }
            else if (results.Left != 0)
            {
                Left = (Screen.PrimaryScreen.WorkingArea.Right - Width - 10);
                Top = (Screen.PrimaryScreen.WorkingArea.Bottom - Height - 10);
            }
            else if (results.Bottom > results.Right)
            {
                Left = (Screen.PrimaryScreen.WorkingArea.Left + 10);
                Top = (Screen.PrimaryScreen.WorkingArea.Bottom - Height - 10);
            }
            else if (results.Bottom < results.Right)
            {
                Left = (Screen.PrimaryScreen.WorkingArea.Right - Width - 10);
                Top = (Screen.PrimaryScreen.WorkingArea.Top + 10);
            }

            BringToFront();
            // TopMost stays set after the form is hidden, so it applies again on the next Show.
            TopMost = true;
        }

        /// <summary>
        /// Initializes the context menu.
        /// </summary>
        private void InitializeMenu()
        {
            cms_main = new ContextMenuStrip();
            cms_main.Renderer = new CustomMenuRender();
            cms_main.Font = new Font("Calibri", 12F, FontStyle.Regular, GraphicsUnit.Point);
            cms_main.ForeColor = Color.FromArgb(51, 51, 51);
            cms_main.BackColor = Color.White;
            cms_main.ShowImageMargin = false;
            cms_main.Cursor = Cursors.Hand;
            pb_menu.ContextMenuStrip = cms_main;
            cms_main.ItemClicked += MenuOptionClick;
        }

        /// <summary>
        /// Right and left click on the context menu.
        /// </summary>
        /// <param name="sender">The object that fired the event (PictureBox).</param>
        /// <param name="e">Event arguments.</param>
        private void MenuMouseClick(object sender, MouseEventArgs e)
        {
            // The menu opens 10 px in from the form's right edge and 30 px below its top, using
            // cms_main.Width from the menu's last layout.
            cms_main.Show(new Point(Left + Width - cms_main.Width - 10, Top + 30));
        }

        /// <summary>
        /// Hover leave event for the menu.
        /// </summary>
        /// <param name="sender">The object that fired the event (PictureBox).</param>
        /// <param name="e">Event arguments.</param>
        private void MenuMouseLeave(object sender, EventArgs e)
        {
            (sender as PictureBox).BackColor = light_gray;
        }

        /// <summary>
        /// Hover enter event for the menu.
        /// </summary>
        /// <param name="sender">The object that fired the event (PictureBox).</param>
        /// <param name="e">Event arguments.</param>
        private void MenuMouseEnter(object sender, EventArgs e)
        {
            (sender as PictureBox).BackColor = Color.FromArgb(207, 207, 207);
        }

        /// <summary>
        /// Processes the menu selection click.
        /// </summary>
        /// <param name="sender">The object that fired the event (ContextMenuStrip).</param>
        /// <param name="e">Event arguments.</param>
        private void MenuOptionClick(object sender, ToolStripItemClickedEventArgs e)
        {
            // This dispatches on the item's display text, so the strings passed to MenuGenerate
            // must match these case labels exactly.
            string menu_click = e.ClickedItem.Text;
            switch (menu_click)
            {
                case "Sign out":
                    TriggerSignOut();
                    break;
                case "Sign in":
                    TriggerSignIn();
                    break;
                case "Quit":
                    // The flag is set before Exit so that closing the sign-in form, which calls
                    // CheckConnectionState and then ShowLoginForm, does not open it again.
                    flag_force_close_signin = true;
                    Application.Exit();
                    break;
                case "Enable syncing":
                    Dep_Config.sync_enabled = 1;
                    // Enabling sync goes through the full sign-out path, which closes this form
                    // with flag_is_restart set.
                    TriggerSignOut();
                    break;
                case "Disable syncing":
                    // 5 is the user-disabled state in StatusServerTick's switch. The menu is
                    // rebuilt so the toggle now reads "Enable syncing".
                    Dep_Config.sync_enabled = 5;
                    MenuGenerate(new List<string> { "About", "Help", "Sign out", "Enable syncing", "-", "Quit" });
                    break;
                case "About":
                    form_generic_messagebox form_about = new form_generic_messagebox("Software information", "SELDELOR Renrirex Device Cloud " + Program.software_version + "\n" + Program.software_copyright);
                    form_about.Show();
                    // The box is tracked in Program.active_messageboxes rather than owned by this
                    // form.
                    Program.active_messageboxes.Add(form_about);
                    break;
                case "Help":
                    System.Diagnostics.Process.Start("https://devices.example/documentation/");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Generates the options in the context menu and assigns it.
        /// </summary>
        /// <param name="menuOptions">A list of menu options to add.</param>
        private void MenuGenerate(List<string> menuOptions)
        {
            // This guard is needed because MenuGenerate can be reached before InitializeMenu has
            // created the strip.
            if (cms_main == null) { return; }
            cms_main.Items.Clear();
            foreach (string item in menuOptions)
            {
                cms_main.Items.Add(item);
            }
        }

        /// <summary>
        /// Triggers the sign in sequence when the sign in link was clicked.
        /// </summary>
        private void TriggerSignIn()
        {
            // The local offline account has no server sign-in, so asking to sign in from it goes
            // through sign-out and restart instead.
            if (Dep_Config.currentuser == Dep_Config.local_user)
            {
                TriggerSignOut();
                return;
            }
            flag_force_close_signin = false;
            ShowLoginForm();
        }

        /// <summary>
        /// Triggers the logout notification event.
        /// </summary>
        private void TriggerSignOut()
        {
            Dep_Config.UserLogin();
            Dep_Config.currentuser = null;
            Dep_Config.servertoken = null;
            Dep_Config.clienttoken = null;
            Dep_Config.sync_enabled = 0;
            Dep_Config.UserLogout();
            // The flag must be set before Close, because the FormClosing handler CleanUpForm
            // passes it to Program.InitiateShutdown.
            flag_is_restart = true;
            Close();
        }

        /// <summary>
        /// Checks the server connection state for the user account.
        /// </summary>
        public async void CheckConnectionState()
        {
            // Load the configuration file.
            Dep_Config.LoadConfigFile();

            // Check the server status.
            if (!await Dep_Server_Polling.CheckServerStatus())
            {
                // This is an async void method and callers do not wait for it. It is entered from
                // the constructor, from closing the sign-in form, and from StatusServerTick when a
                // periodic check fails.
                Console.WriteLine("Server unavailable");
                // The server isn't available, so go into offline mode.
                string state_user_string = "";
                bool state_login = false;
                // A missing token or the "!local" user means offline mode. A token left from an
                // earlier online session keeps the user shown as signed in.
                if (String.IsNullOrWhiteSpace(Dep_Config.clienttoken) || Dep_Config.currentuser == Dep_Config.local_user)
                {
                    // Temporary values to allow for offline initialization.
                    if (String.IsNullOrWhiteSpace(Dep_Config.clienttoken))
                    {
                        // "!local" is the sentinel for the offline account; TriggerSignIn and the
                        // branches here compare currentuser against it.
                        Dep_Config.clienttoken = Dep_Config.local_user;
                        Dep_Config.servertoken = Dep_Config.local_user;
                        Dep_Config.currentuser = Dep_Config.local_user;
                        // 4 shows as "using offline mode" in StatusServerTick.
                        Dep_Config.sync_enabled = 4;
                        Dep_Config.UserLogin();
                    }

                    // No input fed by user, so treat as offline mode.
                    Console.WriteLine("Using local");
                    state_user_string = "Offline mode.";
                }
                else
                {
                    state_login = true;
                    state_user_string = "Logged in as " + Dep_Config.currentuser + ".";
                    // An existing 3 (software update required) is kept rather than masked by 2
                    // (server unavailable).
                    if (Dep_Config.sync_enabled != 3) { Dep_Config.sync_enabled = 2; }
                    Console.WriteLine("User logged in, but offline, temporarily storing as user");
                }

                // Update the UI for server status.
                SetConnectionStatusUI(false, state_login, state_user_string);

                // Initialize the device manager.
                Program.active_device_manager.InitializeDevices();

                // Since the system is using an offline set of tokens, continue operations.
                InitializeDevicePolling();
            }
            else
            {
                Console.WriteLine("Server available");
                // The server is available, and another server status check loop is available.
                if (string.IsNullOrWhiteSpace(Dep_Config.clienttoken))
                {
                    // The user is not logged in yet, show the login dialog if it's not already up.
                    Console.WriteLine("User not logged in");
                    // ShowLoginForm does nothing while flag_force_close_signin is set. Otherwise
                    // it also resets sync_enabled to 0.
                    ShowLoginForm();

                    // Update the UI for server status.
                    SetConnectionStatusUI(true, false, "Not signed in.");
                }
                else if (Dep_Config.currentuser == Dep_Config.local_user)
                {
                    Console.WriteLine("User is local");
                    // A local account stays offline even when the server is reachable.
                    Dep_Config.sync_enabled = 4;
                    Program.active_device_manager.InitializeDevices();

                    // Update the UI for server status.
                    SetConnectionStatusUI(true, false, "Offline mode.");
                    InitializeDevicePolling();
                }
                else
                {
                    // User is logged in, check to see if the saved token is valid.
                    Console.WriteLine("User is logged in");

                    // Check with the server on the user and see if he is legit.
                    try
                    {
                        var get_name_query = await Dep_Server_APIs.CallAPI("https://devices.example/api/fetch-account-info", new Dictionary<string, string> {
                                    { "q", Dep_Config.servertoken },
                                },
                                (int)Program.server_timeouts.LOGIN_CHECK);
                        // An empty reply, an "error" key or a missing name field all throw into
                        // the catch below. So does a body that is not a flat JSON object of
                        // strings, and a "null" body, which deserializes to null. The catch signs
                        // the user out.
                        if (get_name_query.Length == 0) { throw new Exception(); }
                        var get_name_dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(get_name_query);
                        if (get_name_dict.ContainsKey("error")) { throw new Exception(); }
                        if (!get_name_dict.ContainsKey("r_user") || !get_name_dict.ContainsKey("r_first") || !get_name_dict.ContainsKey("r_last")) { throw new Exception(); }

                        // If everything passes, initialize the syncing module.
                        string state_user_string = "Logged in as " + get_name_dict["r_first"] + " " + get_name_dict["r_last"] + " (" + get_name_dict["r_user"] + ")";
                        SetConnectionStatusUI(true, true, state_user_string);

                        // Sync with the latest information
                        label_status_server_conn_val.Text = "Syncing data...";
                        label_status_server_conn_val.ForeColor = Color.Green;
                        CancellationTokenSource cancel_token = new CancellationTokenSource();
                        // Cancellation fires after SYNC_ALL milliseconds. Passing the token to
                        // Task.Run only stops the task from starting if it is already cancelled;
                        // ending a running sync is up to SyncWithLive.
                        cancel_token.CancelAfter((int)Program.server_timeouts.SYNC_ALL);
                        await Task.Run(async () =>
                        {
                            // If SyncWithLive throws, including on cancellation, control goes to
                            // the catch below, which signs the user out.
                            await Dep_Server_Polling.SyncWithLive(cancel_token.Token);
                        }, cancel_token.Token);

                        // Exited the sync operation / was cancelled.
                        if (cancel_token.IsCancellationRequested)
                        {
                            label_status_server_conn_val.Text = "Syncing data...timeout    ✘";
                            Dep_Config.sync_enabled = 2;
                            label_status_server_conn_val.ForeColor = Color.Red;
                            uptime_server = 0;
                        }
                        else
                        {
                            label_status_server_conn_val.Text = "Finalizing setup...";
                            label_status_server_conn_val.ForeColor = Color.Green;
                            // A user's choice to disable sync (5) is kept.
                            if (Dep_Config.sync_enabled != 5) Dep_Config.sync_enabled = 1;
                            // This call is not awaited. Device polling starts inside it, and only
                            // after the port registers.
                            UpdateLocalPortEntry();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        Dep_Config.UserLogout();
                        ShowLoginForm();
                        SetConnectionStatusUI(true, false, "Not signed in.");
                        Console.WriteLine("Error connecting to server");
                        // The return skips the timer setup below, so server polling resumes only
                        // on the next CheckConnectionState call.
                        return;
                    }
                }
            }

            // Start / restart the server polling loop if applicable.
            if (timer_server_status != null)
                timer_server_status.Dispose();
            // The old timer is disposed and a new one created on each call, so repeated calls do
            // not stack Tick handlers. At 1000 ms, uptime_server counts seconds.
            timer_server_status = new System.Windows.Forms.Timer();
            timer_server_status.Interval = 1000;
            timer_server_status.Tick += new EventHandler(StatusServerTick);
            timer_server_status.Enabled = true;
        }

        /// <summary>
        /// This event handler is called when the login form is closed.
        /// </summary>
        /// <param name="sender">The object that fired the event (form_sign_in).</param>
        /// <param name="e">Event arguments.</param>
        private void Sign_in_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Set the reference to the currently active sign in form to null.
            form_active_signin = null;
            // The flag keeps CheckConnectionState below from reopening the form right away;
            // TriggerSignIn clears it again.
            flag_force_close_signin = true;

            // Verify the connection and start the server polling.
            CheckConnectionState();
        }

        /// <summary>
        /// Checks whether there is a sign in operation going on, if so, then shows it.
        /// </summary>
        /// <param name="sender">The object that fired the event (LinkLabel).</param>
        /// <param name="e">Event arguments.</param>
        private void linklabel_sign_in_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            TriggerSignIn();
        }

        /// <summary>
        /// Updates the local detected port and makes a request to the server to update the account information.
        /// </summary>
        private async void UpdateLocalPortEntry()
        {
            Console.WriteLine("Updating SQL with local port");
            if (await Dep_Server_Polling.RegisterLocalPort())
            {
                label_status_server_conn_val.Text = "Connected to SELDELOR Renrirex    ✔";
                label_status_server_conn_val.ForeColor = Color.Green;
                // Device polling starts only after a successful port registration.
                InitializeDevicePolling();
            }
            else
            {
                label_status_server_conn_val.Text = "Error connecting to server    ✘";
                label_status_server_conn_val.ForeColor = Color.Red;
                uptime_server = 0;
                Console.WriteLine("Error connecting to server");
            }
        }

        /// <summary>
        /// Shows the connection state to the server.
        /// </summary>
        /// <param name="state_server">Is the server available.</param>
        /// <param name="state_login">Is the user logged in.</param>
        /// <param name="state_user">The text in the description name of the user.</param>
        private void SetConnectionStatusUI(bool state_server, bool state_login, string state_user)
        {
            // Server connection status.
            if (state_server)
            {
                // State server is activated.
                if (state_login)
                {
                    label_status_server_conn_val.Text = "Service available, connecting...";
                    label_status_server_conn_val.ForeColor = Color.Green;
                }
                else
                {
                    label_status_server_conn_val.Text = "Service available, sign in to connect.";
                    label_status_server_conn_val.ForeColor = Color.Black;
                }
            }
            else
            {
                label_status_server_conn_val.Text = "Service unavailable    ✘";
                label_status_server_conn_val.ForeColor = Color.Red;
            }

            // Set the label.
            if (state_user.Length > 50)
                label_login_status.Font = new Font("Calibri Light", 8.0F, FontStyle.Regular, GraphicsUnit.Point);
            else if (state_user.Length > 30)
                label_login_status.Font = new Font("Calibri Light", 10F, FontStyle.Regular, GraphicsUnit.Point);
            else
                label_login_status.Font = new Font("Calibri Light", 11F, FontStyle.Regular, GraphicsUnit.Point);
            label_login_status.Text = state_user;
            linklabel_sign_in.Visible = !state_login;

            if (state_login)
            {
                // Signed in
                string menu_entry = (Dep_Config.sync_enabled == 5 ? "Enable syncing" : "Disable syncing");
                // The toggle label follows sync_enabled, and both possible texts are cases in
                // MenuOptionClick.
                MenuGenerate(new List<string> { "About", "Help", "Sign out", menu_entry, "-", "Quit" });
            }
            else
            {
                // Not signed in
                MenuGenerate(new List<string> { "About", "Help", "Sign in", "-", "Quit" });
            }
        }

        /// <summary>
        /// Shows the login form.
        /// </summary>
        private void ShowLoginForm()
        {
            // When this returns early, sync_enabled is left unchanged.
            if (flag_force_close_signin) { return; }

            // Make a new form if we don't have one.
            if (form_active_signin == null)
            {
                Form form_sign_in = new form_sign_in();
                form_sign_in.FormClosed += Sign_in_FormClosed;
                form_sign_in.Show();
                form_active_signin = form_sign_in;
            }
            // Else, we already have a form for login, so just focus on that one.
            else
            {
                // Only one sign-in form exists at a time; Sign_in_FormClosed clears
                // form_active_signin.
                form_active_signin.Focus();
                form_active_signin.BringToFront();
                form_active_signin.TopMost = true;
            }

            // Signal that we're logged out.
            Dep_Config.sync_enabled = 0;
        }

        /// <summary>
        /// Event handler for when the one second timer has fired.
        /// </summary>
        /// <param name="sender">The object that fired the event (Timer).</param>
        /// <param name="e">Event arguments.</param>
        private async void StatusServerTick(object sender, EventArgs e)
        {
            // uptime_server only advances while syncing (state 1). The server is checked once
            // every time_increment.SERVER ticks, and a failed check reruns the whole connection
            // check.
            if (Dep_Config.sync_enabled == 1)
            {
                // We're syncing to the server, check the server every 60 minutes to account for the server ending.
                uptime_server += 1;
                if ((uptime_server % (int)Program.time_increment.SERVER) == 0)
                {
                    if (!await Dep_Server_Polling.CheckServerStatus())
                    {
                        // Server apparently disconnected.
                        CheckConnectionState();
                    }
                }
            }

            // Values outside 0 to 5 leave the label as it was.
            switch (Dep_Config.sync_enabled)
            {
                case 0:
                    // Sign in required
                    label_status_syncing.Text = "Not syncing";
                    label_status_syncing.ForeColor = Color.Black;
                    break;
                case 1:
                    // Sync enabled, server okay
                    label_status_syncing.Text = "Syncing    ✔";
                    label_status_syncing.ForeColor = Color.Green;
                    break;
                case 2:
                    // Sync required, server unavailable
                    label_status_syncing.Text = "Not syncing, server unavailable    ✘";
                    label_status_syncing.ForeColor = Color.Red;
                    break;
                case 3:
                    // Sync required, server update required
                    label_status_syncing.Text = "Not syncing, software update required    ✘";
                    label_status_syncing.ForeColor = Color.Red;
                    break;
                case 4:
                    // Temporarily using offline / not logged in
                    label_status_syncing.Text = "Not syncing, using offline mode";
                    label_status_syncing.ForeColor = Color.Black;
                    break;
                case 5:
                    // User disabled
                    label_status_syncing.Text = "Not syncing, user disabled";
                    label_status_syncing.ForeColor = Color.Black;
                    break;
            }
        }

        /// <summary>
        /// Starts the one second timer for device polling.
        /// </summary>
        private void InitializeDevicePolling()
        {
            // Start polling the devices. An earlier connection check's timer is disposed first, so
            // only one polls.
            if (timer_device_status != null)
                timer_device_status.Dispose();
            timer_device_status = new System.Windows.Forms.Timer();
            // This ticks once a second, and each tick rescans devices through InitializeDevices.
            timer_device_status.Interval = 1000;
            timer_device_status.Tick += new EventHandler(StatusDeviceTick);
            timer_device_status.Enabled = true;

            UpdateSeriesListUI();
        }

        /// <summary>
        /// Updates the UI with the last four samples.
        /// </summary>
        public void UpdateSeriesListUI()
        {
            // Remove all the readings.
            for (int i = panel_latest_readings.Controls.Count - 1; i >= 0; i--)
                if ((panel_latest_readings.Controls[i] as LinkLabel).Tag.ToString() != "all")
                    panel_latest_readings.Controls.RemoveAt(i);

            // Grab the series list.
            List<string> series_list = Dep_Config.RetrieveSeriesList(null, true);

            // Begin populating boxes.
            Font link_text_font = new Font("Calibri Light", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
            // The loop above walks backwards so RemoveAt does not shift the controls still to be
            // visited. It keeps the "View all samples" link, whose designer Tag is "all". It casts
            // every control to LinkLabel and reads its Tag.
            int num_seen = 0;
            foreach (string bundle in series_list)
            {
                // A bundle is a '!'-separated string. The first two fields are dropped and the
                // rest rejoined, so a name containing '!' survives; for example "a!b!c!d" gives
                // "c!d".
                string truncated_name = string.Join("!", bundle.Split('!').Skip(2));

                LinkLabel lnk = new LinkLabel();
                // Rows are 24 px apart starting at y = 5, so row n sits at 24n + 5; the fourth row
                // (n = 3) is at 77.
                lnk.Location = new Point(8, (24 * (num_seen)) + 5);
                // Names longer than 50 characters are cut to 50 and followed by "...".
                int truncate_length = (truncated_name.Length > 50 ? 50 : truncated_name.Length);
                string suffix = (truncated_name.Length > 50 ? "..." : "");
                lnk.Text = truncated_name.Substring(0, truncate_length) + suffix;
                lnk.Tag = bundle;
                lnk.Width = 300;
                lnk.Font = link_text_font;
                lnk.LinkBehavior = LinkBehavior.HoverUnderline;
                lnk.LinkClicked += new LinkLabelLinkClickedEventHandler(ShowSeriesSelector);
                panel_latest_readings.Controls.Add(lnk);

                num_seen += 1;
                // At most four entries are shown, taken in the order RetrieveSeriesList returns
                // them.
                if (num_seen >= 4) break;
            }

            // The "View all samples" link goes right below the last entry: y = 101 after four
            // rows, or y = 5 when the list is empty.
            linklabel_view_all_samples.Location = new Point(8, (24 * (num_seen)) + 5);
            linklabel_view_all_samples.Font = link_text_font;
        }

        /// <summary>
        /// Displays the series selector form for the specific device.
        /// </summary>
        /// <param name="sender">The object that fired the event (LinkLabel).</param>
        /// <param name="e">Event arguments.</param>
        private void ShowSeriesSelector(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string tag = (sender as LinkLabel).Tag.ToString();
            try
            {
                if (tag == "all")
                {
                    var form_series_selector = new form_series_selector();
                    form_series_selector.ShowDialog();
                }
                else
                {
                    // Field 1 of the bundle is the device id. A tag with no '!' throws
                    // IndexOutOfRangeException, which the catch below swallows.
                    string sub_id = tag.Split('!')[1];
                    string series_name = string.Join("!", tag.Split('!').Skip(2));
                    Dep_Device dev = new Dep_Device();
                    dev.device_id = sub_id;
                    // The tag carries only the id, so the id also serves as the display name.
                    dev.device_name = sub_id;
                    var formSampleData = new form_sample_data(series_name, dev);
                    formSampleData.Show();
                    Program.active_sample_data_forms.Add(formSampleData);
                }
            }
            catch (IndexOutOfRangeException) { }
        }

        /// <summary>
        /// Queries all device managers for output.
        /// </summary>
        /// <param name="sender">The object that fired the event (Timer).</param>
        /// <param name="e">Event arguments.</param>
        private async void StatusDeviceTick(object sender, EventArgs e)
        {
            // Query all the device managers.
            Program.active_device_manager.InitializeDevices();

            // Font for the device detect
            Font device_list_font = new Font("Calibri Light", 9.75F, FontStyle.Regular, GraphicsUnit.Point);

            // Remove no longer valid devices.
            for (int i = status_device_list_valid.Count - 1; i >= 0; i--)
            {
                // This walks backwards by index with ElementAt because entries are removed inside
                // the loop, and removing during a foreach would throw.
                var valid_entry = status_device_list_valid.ElementAt(i);
                if (!Program.active_device_manager.devices_valid.ContainsKey(valid_entry.Key) ||
                    Program.active_device_manager.devices_valid[valid_entry.Key].device_valid != (int)Global_DeviceValidity.VALID)
                {
                    // Device is no longer valid, delete it.
                    status_device_list_valid.Remove(valid_entry.Key);
                    // Dropping the form entry here means a device that reconnects gets a new form
                    // further down.
                    Program.active_device_forms.Remove(valid_entry.Key);

                    // Link names are "linklabel_d" plus the device id, matching the names given
                    // when rows are added below.
                    Control[] all_matches = panel_device_list.Controls.Find("linklabel_d" + valid_entry.Key, true);
                    if (all_matches.Length != 0)
                    {
                        all_matches[0].Dispose();
                        // Redo the last rows.
                        int writes = 0;
                        // The remaining links are restacked from y = 0 in 24 px steps.
                        foreach (var control in panel_device_list.Controls)
                        {
                            if (control is LinkLabel)
                            {
                                (control as LinkLabel).Location = new Point(8, writes * 24);
                                writes += 1;
                            }
                        }
                    }
                }
            }

            // Add valid devices. A device that validates meanwhile changes the manager's list from
            // its own thread, so the walk holds the manager's lock.
            lock (Program.active_device_manager.devices_valid)
                foreach (var dev in Program.active_device_manager.devices_valid)
                    if (!status_device_list_valid.ContainsKey(dev.Key) && dev.Value.device_valid == (int)Global_DeviceValidity.VALID)
                        status_device_list_valid.Add(dev.Value.device_id, dev.Value.device_name);

            // Display the new list if need be.
            if (status_device_list_valid.Count > 0)
            {
                // Remove the current label that has either the no devices found or searching.
                if (panel_device_list.Controls.Find("device_list_label", true).Length != 0)
                    panel_device_list.Controls["device_list_label"].Dispose();

                // Only devices without a link yet get a row. Its y comes from the panel's control
                // count, which relies on the placeholder label having been disposed above. The walk
                // goes over a copy, since another tick may change the list while this one waits
                // for the device's registration.
                foreach (var dev in status_device_list_valid.ToList())
                {
                    if (panel_device_list.Controls.Find("linklabel_d" + dev.Key, true).Length == 0)
                    {
                        LinkLabel lnk = new LinkLabel();
                        lnk.Font = device_list_font;
                        lnk.Location = new Point(8, panel_device_list.Controls.Count * 24);
                        lnk.Text = dev.Value;
                        lnk.Name = "linklabel_d" + dev.Key;
                        lnk.Width = 320;
                        lnk.Tag = dev.Key;
                        lnk.LinkClicked += new LinkLabelLinkClickedEventHandler(DeviceFormDisplay);
                        panel_device_list.Controls.Add(lnk);

                        // Only create new UI form if one hasn't been created before.
                        if (!Program.active_device_forms.ContainsKey(dev.Key))
                        {
                            // One form is created per device id and reused; DeviceFormClear hides
                            // it instead of closing it when simply_hide is set.
                            var newForm = new form_device(Program.active_device_manager.devices_valid[dev.Key]);
                            newForm.FormClosing += DeviceFormClear;

                            // This line of code is required to tell the program that the *child* UI has an handle already when 
                            // the parent has been initialized. It's a workaround for the properties UsePDU and BaudRate.
                            IntPtr forceHandleGenerate = newForm.Handle;
                            Program.active_device_forms.Add(dev.Key, newForm);
                        }

                        // This will always run, incase a device was disconnected before its data could be synced.
                        Dep_Config.UpdateDeviceEntry(Program.active_device_manager.devices_valid[dev.Key]);
                        await Dep_Server_Polling.RegisterDevice(Program.active_device_manager.devices_valid[dev.Key]);
                        Dep_Browser_Listener.SendAllActiveDevices();
                    }
                }
            }
            // Else print no devices detected.
            else
            {
                // Remove all links
                foreach (var ctrl in panel_device_list.Controls)
                    (ctrl as Control).Dispose();

                // Display the label if we haven't already done so.
                Label lnk = new Label();
                lnk.Font = device_list_font;
                lnk.Location = new Point(7, 0);
                lnk.Width = 320;
                lnk.Name = "device_list_label";
                // Check to see if we have an app
                if ((Program.active_device_manager.devices_possible != null && Program.active_device_manager.devices_possible.Count > 0) ||
                    (Program.active_device_manager.devices_pending != null && Program.active_device_manager.devices_pending.Count > 0))
                {
                    lnk.Text = "Searching for devices";
                    // One to three dots follow the clock second; second 47 gives 47 % 4 = 3 dots,
                    // and second 48 gives none.
                    int num_dot = DateTime.Now.Second % 4;
                    for (int i = 0; i < num_dot; i++)
                        lnk.Text += ".";
                }
                else
                {
                    lnk.Text = "No devices found.";
                }

                // The placeholder is rebuilt on every tick while no device is valid.
                panel_device_list.Controls.Add(lnk);
            }
        }

        /// <summary>
        /// Displays / brings the device control form to the front when the device linklabel is clicked.
        /// </summary>
        /// <param name="sender">The object that fired the event (LinkLabel).</param>
        /// <param name="e">Event arguments.</param>
        private void DeviceFormDisplay(object sender, EventArgs e)
        {
            // The Tag holds the device id set when the link was created.
            string device_key = ((LinkLabel)sender).Tag.ToString();
            if (Program.active_device_forms.ContainsKey(device_key))
            {
                // Show the form.
                Program.active_device_forms[device_key].Show();
                Program.active_device_forms[device_key].BringToFront();
                Program.active_device_forms[device_key].WindowState = FormWindowState.Normal;
                Program.active_device_forms[device_key].Focus();
            }
            else
            {
                // Device form for some reason doesn't exist, so we'll create it.
                Console.WriteLine("Making new form for some reason?");
                var newForm = new form_device(Program.active_device_manager.devices_valid[device_key]);
                newForm.Show();
                newForm.FormClosing += new FormClosingEventHandler(DeviceFormClear);
                Program.active_device_forms.Add(device_key, newForm);
            }
        }

        /// <summary>
        /// Handles what happens to the device form when it gets closed (in this case it's hidden).
        /// </summary>
        /// <param name="sender">The object that fired the event (form_device).</param>
        /// <param name="e">Event arguments.</param>
        private void DeviceFormClear(object sender, FormClosingEventArgs e)
        {
            // With simply_hide set, the close is cancelled and the form only hidden, so it stays
            // in Program.active_device_forms. Otherwise it closes normally.
            if ((sender as form_device).simply_hide)
            {
                e.Cancel = true;
                (sender as Form).Hide();
            }
        }

        /// <summary>
        /// Generates a proper time second response from an input number of seconds.
        /// </summary>
        /// <param name="in_seconds">The input time since in seconds.</param>
        /// <returns>String containing the proper nomenclature for time since.</returns>
        private string GenerateMinuteString(float in_seconds)
        {
            // The part after the point is a fraction of a minute, not a count of seconds. For
            // example, 125 s gives 5 / 60 = 0.0833, rounded to 0.08, with Floor(125 / 60) = 2,
            // giving "2.08 minutes".
            float r = (float)Math.Round(in_seconds % 60d / 60d, 2); // Fractional number.
            string decimalStr = r.ToString().Split('.').Length > 1 ? r.ToString().Split('.')[1] : "00"; // For formatting purposes.
            // This pads a single digit, so 30 s gives 0.5 and is shown as "0.50 minutes".
            if (decimalStr.Length == 1) { decimalStr += "0"; }
            return ((float)Math.Floor(in_seconds / 60d)).ToString() + "." + decimalStr + " minutes"; // Re-compose it.
        }

        /// <summary>
        /// Cleans up the form before closing.
        /// </summary>
        /// <param name="sender">The object that fired the event (form_syncer).</param>
        /// <param name="e">Event arguments.</param>
        private void CleanUpForm(object sender, FormClosingEventArgs e)
        {
            // Clean up the notify icon.
            notify_core.Visible = false;
            // Hiding the icon before disposing it removes it from the tray straight away.
            notify_core.Dispose();

            // Cleanup timers.
            if (timer_device_status != null)
                timer_device_status.Dispose();

            // Cleanup timers.
            if (timer_server_status != null)
                timer_server_status.Dispose();

            // Exit the program.
            Program.InitiateShutdown(flag_is_restart);
        }
    }
}
