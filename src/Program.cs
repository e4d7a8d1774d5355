using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BraraTra
{
    static class Program
    {
        public static Dep_Device_Manager active_device_manager = new Dep_Device_Manager();
        public static form_syncer active_form_sync = null;
        // One device window per device id
        public static Dictionary<string, form_device> active_device_forms = new Dictionary<string, form_device>();
        public static List<form_sample_data> active_sample_data_forms = new List<form_sample_data>();
        public static List<form_generic_messagebox> active_messageboxes = new List<form_generic_messagebox>();

        public const string software_version = "1.0.0";
        public const string software_copyright = "Copyright © 2026 SELDELOR Renrirex. All rights reserved.";

        // Server call timeouts, in milliseconds
        public enum server_timeouts
        {
            LOGIN_CHECK = 10000,
            SYNC_ALL = 60000,
        }

        // Polling intervals, in seconds
        public enum time_increment
        {
            SERVER = 3600,
        }

        // Set by InitiateShutdown when the form_syncer closes for a sign-out
        private static bool restart_requested = false;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Dep_Config.StartConnection();
            Dep_Browser_Listener.StartListener();

            // A sign-out closes the form_syncer; a new one shows the sign-in again
            do
            {
                restart_requested = false;
                active_form_sync = new form_syncer();
                Application.Run(active_form_sync);
            }
            while (restart_requested);

            // Ends the process, with the listener thread still waiting in AcceptTcpClient
            Environment.Exit(0);
        }

        /// <summary>
        /// Called while the form_syncer closes: disconnects the devices and, for a restart, closes
        /// the windows tracked here. Without restart the data file is closed and the listener told
        /// to end; Application.Exit closes the remaining windows and Main ends the process.
        /// </summary>
        public static void InitiateShutdown(bool restart)
        {
            active_device_manager.DisconnectAll();

            // From now on closing a device window closes it for real
            foreach (form_device device_form in active_device_forms.Values)
                device_form.simply_hide = false;

            restart_requested = restart;
            if (restart)
            {
                foreach (Form device_form in active_device_forms.Values.ToList())
                    device_form.Close();
                active_device_forms.Clear();

                foreach (Form sample_form in active_sample_data_forms.ToList())
                    sample_form.Close();
                active_sample_data_forms.Clear();

                foreach (Form messagebox in active_messageboxes.ToList())
                    messagebox.Close();
                active_messageboxes.Clear();

                return;
            }

            Dep_Config.EndConnection();
            Dep_Browser_Listener.initiate_shutdown = true;
        }
    }
}
