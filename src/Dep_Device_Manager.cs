/*
 * Finds USB serial ports, attaches the instrument on each one and keeps two lists. devices_pending
 * maps a port to the chip id of a device still handshaking, and devices_valid maps a chip id to a
 * device that passed validation. InitializeDevices does nothing while any device is pending.
 * Otherwise it builds a port map from WMI and the ChipID library, drops devices whose port
 * vanished and starts a Dep_Device_CCFv1 on each new matching port. Each new device reports
 * through DeviceValidityChange to ValidateDevices, which moves it from pending to valid or
 * disposes it. All changes to both dictionaries lock devices_valid, because that event arrives on
 * the device's timer thread.
 */
using FTChipID;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace BraraTra
{
    class Dep_Device_Manager
    {
        public Dictionary<int, string> devices_pending = new Dictionary<int, string>();
        public Dictionary<string, Dep_Device> devices_valid = new Dictionary<string, Dep_Device>();
        /// <summary>
        /// Maps a port number to its properties: DeviceID from WMI, plus Description, Location and
        /// ChipID when the chip library matched the port.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> devices_possible { get; set; }

        /// <summary>
        /// Keeps only ports that carry a chip id, are pending or belong to a valid device. All
        /// other ports are removed from devices_possible.
        /// </summary>
        public void ListDevices()
        {
            this.devices_possible = DeviceInfo();

            if (this.devices_possible == null || this.devices_possible.Count == 0)
                return;

            List<int> nonrelevant_ports = new List<int>();

            foreach (KeyValuePair<int, Dictionary<string, string>> port_kvp in this.devices_possible)
            {
                bool isEligible = false;

                if (port_kvp.Value.ContainsKey("ChipID"))
                {
                    isEligible = true;
                }

                if (this.devices_pending.ContainsKey(port_kvp.Key))
                {
                    isEligible = true;
                }

                foreach (KeyValuePair<string, Dep_Device> deviceEntry in devices_valid)
                {
                    if (deviceEntry.Value.device_port_int == port_kvp.Key)
                    {
                        isEligible = true;
                        break;
                    }
                }

                if (!isEligible)
                    nonrelevant_ports.Add(port_kvp.Key);
            }

            // Ports are removed after the loop because a dictionary cannot be changed while it is
            // being enumerated.
            foreach (int port_key in nonrelevant_ports)
            {
                this.devices_possible.Remove(port_key);
            }
        }

        public void InitializeDevices()
        {
            // Device validation changes both dictionaries from the device's own thread, so every
            // walk over them and that change hold the same lock.
            lock (this.devices_valid)
            {
                if (this.devices_pending.Count > 0)
                {
                    // While any device is still handshaking no rescan happens, so a port is never
                    // tried twice at the same time.
                    return;
                }

                ListDevices();

                // check if a device is disconnected while active (value : port is present but chip ID does not match active device list)
                for (int ind = this.devices_valid.Count - 1; ind >= 0; ind--)
                {
                    Dep_Device active_device = this.devices_valid.ElementAt(ind).Value;
                    // A device is dropped when no port map exists or its port is gone. Its entry
                    // goes to Dep_Config, the browser is told to remove it, and state -1 is raised
                    // before the port is closed.
                    if (this.devices_possible == null || this.devices_possible.Count == 0 || !this.devices_possible.ContainsKey(active_device.device_port_int))
                    {
                        Dep_Config.UpdateDeviceEntry(active_device);

                        Dictionary<string, string> toSend = new Dictionary<string, string>();
                        toSend["mode"] = "remove";
                        toSend["id"] = active_device.device_id;
                        Dep_Browser_Listener.WriteToClientBrowser("device", toSend);

                        active_device.device_state = -1;
                        active_device.Dispose();

                        this.devices_valid.Remove(active_device.device_id);
                        Console.WriteLine("Active device list missing " + active_device.device_name);
                    }
                }

                if (this.devices_possible == null || this.devices_possible.Count == 0) {
                    return;
                }

                // check if a device is connected while inactive (value : port is present and validator flag is not set or device not already pending)
                foreach (KeyValuePair<int, Dictionary<string, string>> connDev in this.devices_possible)
                {
                    // A port qualifies only when it has both a chip id and a description, its chip
                    // id is not already valid and the port is not already pending.
                    if (connDev.Value.ContainsKey("ChipID") && connDev.Value.ContainsKey("Description") && !this.devices_valid.ContainsKey(connDev.Value["ChipID"]) && !this.devices_pending.ContainsKey(connDev.Key))
                    {
                        string desc = connDev.Value["Description"];

                        if (desc == "CytoCite Fluorometer")
                        {
                            // The new device is not stored here. It reaches devices_valid only
                            // through ValidateDevices, once its validity is set.
                            Dep_Device_CCFv1 cur_dev = new Dep_Device_CCFv1(connDev.Key, connDev.Value["ChipID"]);
                            cur_dev.DeviceValidityChange += ValidateDevices;
                            // Pending is keyed by port so later scans skip it. The value is the
                            // chip id, which is also the device_id used to clear the entry.
                            this.devices_pending.Add(connDev.Key, connDev.Value["ChipID"]);
                        }
                        else
                        {
                            Console.WriteLine("Unrecognized instrument");
                        }
                    }
                }
            }
        }

        private void ValidateDevices(object sender, Dep_Device.DeviceUpdateEventArg e)
        {
            lock (this.devices_valid)
            {
                Dep_Device valid_device = sender as Dep_Device;

                // Only 1 adds the device. Any other value, such as -1 from exhausted connection
                // attempts, disposes it.
                if (e.NewDeviceProperty == 1)
                    this.devices_valid.Add(valid_device.device_id, valid_device);
                else
                    valid_device.Dispose();

                // Removes every pending entry with this chip id, walking backward because entries
                // are removed during the loop.
                for (int ind = this.devices_pending.Count - 1; ind >= 0; ind--)
                {
                    if(this.devices_pending.ElementAt(ind).Value == valid_device.device_id)
                        this.devices_pending.Remove(this.devices_pending.ElementAt(ind).Key);
                }
            }
        }

        public void DisconnectAll()
        {
            // Each device is passed to Dep_Config.UpdateDeviceEntry before it is disposed. The
            // list is cleared after the loop rather than inside it.
            lock (this.devices_valid)
            {
                foreach(KeyValuePair<string, Dep_Device> i in this.devices_valid)
                {
                    Dep_Config.UpdateDeviceEntry(i.Value);
                    i.Value.Dispose();
                }

                this.devices_valid.Clear();
            }
        }

        /// <summary>
        /// Returns null when WMI lists no USB serial ports. Otherwise, each chip-library device
        /// whose serial number appears in a port's DeviceID adds Description, Location and a
        /// transformed ChipID to that port. If ChipIDException is thrown, ports processed so far
        /// keep their added fields and the rest have only DeviceID, so ListDevices drops them.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> DeviceInfo()
        {
            if (!Dep_Driver.custom_dll_modules.ContainsKey("ftd2xx"))
            {
                Dep_Driver.AddDLL("ftd2xx");
            }

            Dictionary<int, Dictionary<string, string>> allDevices = GetAllDevices();

            if (allDevices == null || allDevices.Count == 0)
            {
                return null;
            }

            int numdevs = 0;
            int locationID = 0;
            int chipID = 0;

            string serialnum = "01234567890123456789012345678901234567890123456789"; //needs to be 50 length
            string description = "01234567890123456789012345678901234567890123456789"; //needs to be 50 length
            
            try
            {
                ChipID.GetNumDevices(ref numdevs);

                if (numdevs > 0)
                {
                    for (int i = 0; i < numdevs; i++)
                    {
                        ChipID.GetDeviceSerialNumber(i, ref serialnum, 50);
                        ChipID.GetDeviceDescription(i, ref description, 50);
                        ChipID.GetDeviceLocationID(i, ref locationID);
                        ChipID.GetDeviceChipID(i, ref chipID);

                        foreach (KeyValuePair<int, Dictionary<string, string>> entry in allDevices)
                        {
                            // A substring match against the Plug and Play DeviceID links the
                            // library's serial number to a COM port.
                            if (entry.Value["DeviceID"].IndexOf(serialnum) != -1)
                            {
                                entry.Value.Add("Description", description);
                                entry.Value.Add("Location", locationID.ToString());
                                entry.Value.Add("ChipID", ObfuscateId(chipID.ToString("X")));
                            }
                        }
                    }
                }
            }
            catch (ChipIDException exc)
            {
                Console.WriteLine(exc);
            }

            return allDevices;
        }

        /// <summary>
        /// Queries Win32_PnPEntity for USB serial ports and parses the COM number from each name:
        /// "USB Serial Port (COM5)" splits to "5)" and becomes key 5. Names that fail to parse are
        /// skipped, and any exception ends the scan and returns what was collected so far.
        /// </summary>
        private static Dictionary<int, Dictionary<string, string>> GetAllDevices()
        {
            Dictionary<int, Dictionary<string, string>> ret = new Dictionary<int, Dictionary<string, string>>();

            try
            {
                var scope = new ManagementScope();
                var q = new SelectQuery("SELECT Name,DeviceID FROM Win32_PnPEntity WHERE Description = 'USB Serial Port'");
                var searcher = new ManagementObjectSearcher(scope, q);

                foreach (var device in searcher.Get())
                {
                    int port;

                    if (device["Name"].ToString().IndexOf("(COM") != -1)
                    {
                        if (Int32.TryParse(device["Name"].ToString().Split(new string[] { "(COM" }, StringSplitOptions.None)[1].Replace(")", ""), out port) == true)
                        {
                            ret.Add(port, new Dictionary<string, string>());
                            ret[port]["DeviceID"] = device["DeviceID"].ToString();
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return ret;
        }

        /// <summary>
        /// Replaces each hex digit d with 15 - d and reverses the order, so "1A3" gives E, 5 and C
        /// and the result is "C5E". This result becomes the device_id and the key in devices_valid.
        /// </summary>
        private static string ObfuscateId(string inputId)
        {
            string ret = "";

            for (int i = 0; i < inputId.Length; i++)
            {
                short dm = (short)(15 - Int16.Parse(inputId[i].ToString(), NumberStyles.HexNumber));
                ret = dm.ToString("X") + ret;
            }

            return ret;
        }

        // IDisposable
        private bool disposed = false;
        private SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);

        /// <summary>
        /// Disconnects every valid device before releasing the handle. Pending devices are not
        /// included.
        /// </summary>
        public void Dispose()
        {
            this.DisconnectAll();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                handle.Dispose();
            }

            this.disposed = true;
        }
    }
}
