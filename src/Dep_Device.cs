/*
 * Holds the state every serial instrument shares: port, identity, sample settings, results, an
 * output buffer and usage timers. It raises an event whenever the state code, validity flag or
 * sample count is set. Subclasses change these through the setters of device_state, device_valid
 * and sample_count, so every assignment reaches subscribers, even when the value is unchanged.
 * Uptime is stored and restored as an integer of seconds, and light time as a JSON array of
 * integers. Dispose closes the active port before marking the object disposed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace BraraTra
{
    public class Dep_Device
    {
        /// <summary>
        /// Maps device_state codes to display text. Code 1 (ready) and code 3 (set when the device
        /// reports SLEEP) share the same text. The manager sets -1 when the device's port
        /// disappears.
        /// </summary>
        public static Dictionary<int, string> device_state_text { get; } = new Dictionary<int, string>()
        {
            { 0, "Not ready" },
            { 1, "Read sample" },
            { 2, "Reading in progress" },
            { 3, "Read sample" },
            { -1, "Device disconnected" },
        };

        protected SerialPort active_port { get; set; }
        protected List<string> device_startup_log { get; set; } = new List<string>();
        protected List<string> device_log { get; set; } = new List<string>();
        /// <summary>
        /// Limits used by the subclass: conn_max bounds port-open attempts, and wake_max bounds the
        /// polls while waiting for the wake reply.
        /// </summary>
        protected const int conn_max = 10;
        protected const int wake_max = 10;

        /// <summary>
        /// Counters compared against conn_max and wake_max. wake_attempts restarts at 0 on every
        /// wake cycle.
        /// </summary>
        protected int conn_attempts { get; set; }
        protected int wake_attempts { get; set; }
        /// <summary>
        /// Drives the retrying port search. Its handler disables it while an attempt runs, and
        /// failure paths turn it back on.
        /// </summary>
        protected System.Timers.Timer timer_find_device { get; set; }

        // user accessible values
        public string device_id { get; set; } = "";
        public string device_port { get; set; } = "";
        public int device_port_int { get; set; } = -1; // used to establish port establishment during initialization
        public string device_type { get; set; } = "";
        public string device_name { get; set; } = "";
        /// <summary>
        /// Gets one value per cData reply during a reading and is cleared when a reading starts.
        /// Its count also bounds the sample_count setter.
        /// </summary>
        public List<float> sample_results { get; protected set; } = new List<float>();
        /// <summary>
        /// Result fields of the last reading (Reading, Standard Deviation, Timestamp,
        /// exp_conditions, exp_misc). It is cleared when a reading starts because these keys are
        /// added rather than assigned.
        /// </summary>
        public Dictionary<string, string> output_buffer { get; set; } = new Dictionary<string, string>();

        // member functions that update internally
        protected short internal_device_state;
        protected short internal_device_valid;
        protected short internal_sample_count;

        /// <summary>
        /// Marks when initialization began. GetUptime measures from this moment.
        /// </summary>
        protected DateTime time_on;
        /// <summary>
        /// Seconds carried over from earlier sessions, set through SetUptime.
        /// </summary>
        protected int time_on_total;
        /// <summary>
        /// Per-index time totals; index 0 grows by 10 for each completed reading.
        /// </summary>
        protected List<int> time_on_light;

        public bool sql_initialized = false;

        // user settings
        public int sample_count_max = -1;
        public int sample_points = -1;
        public int sample_points_per_count = -1;

        // device event handler to update values
        public class DeviceUpdateEventArg : EventArgs
        {
            /// <summary>
            /// Carries the new value of whichever short property changed. The same type serves the
            /// state, validity and sample-count events.
            /// </summary>
            public DeviceUpdateEventArg(short newDeviceProperty)
            {
                this.NewDeviceProperty = newDeviceProperty;
            }

            public short NewDeviceProperty { get; private set; }
        }

        // device state values 
        public event EventHandler<DeviceUpdateEventArg> DeviceStateChange;

        /// <summary>
        /// Every assignment raises DeviceStateChange with the stored value, including a repeat of
        /// the current code.
        /// </summary>
        public short device_state
        {
            get
            {
                return internal_device_state;
            }

            set
            {
                internal_device_state = value;
                this.OnDeviceStateChange(internal_device_state);
            }
        }

        protected void OnDeviceStateChange(short newDeviceState)
        {
            // Copying the delegate to a local first means that a handler removed on another thread
            // between the check and the call cannot cause a null invocation.
            EventHandler<DeviceUpdateEventArg> devStateEvent = DeviceStateChange;
            if (devStateEvent != null)
            {
                devStateEvent(this, new DeviceUpdateEventArg(newDeviceState));
            }
        }

        // device valid values
        public event EventHandler<DeviceUpdateEventArg> DeviceValidityChange;

        /// <summary>
        /// Setting 1 makes the manager add the device to its valid list. Any other value, such as
        /// -1 after too many failed connections, makes the manager dispose it. In both cases its
        /// pending entry is cleared.
        /// </summary>
        public short device_valid
        {
            get
            {
                return internal_device_valid;
            }

            set
            {
                internal_device_valid = value;
                this.OnDeviceValidityChange(internal_device_valid);
            }
        }

        protected void OnDeviceValidityChange(short newDeviceValidity)
        {
            EventHandler<DeviceUpdateEventArg> devValidEvent = DeviceValidityChange;
            if (devValidEvent != null)
            {
                devValidEvent(this, new DeviceUpdateEventArg(newDeviceValidity));
            }
        }

        // device sample values
        public event EventHandler<DeviceUpdateEventArg> DeviceSampleReceived;

        public short sample_count
        {
            get
            {
                return internal_sample_count;
            }

            set
            {
                // The new value is taken only while the current count is below
                // sample_points_per_count times one more than the number of results. With 8 points
                // per count and 1 result stored, increments are accepted while the count is under
                // 16. The event fires with the resulting count even when the value was kept.
                internal_sample_count = sample_count < (sample_points_per_count * (this.sample_results.Count + 1)) ? value : internal_sample_count;
                this.OnDeviceSampleReceived(internal_sample_count);
            }
        }

        protected void OnDeviceSampleReceived(short newSampleCount)
        {
            EventHandler<DeviceUpdateEventArg> sampleEvent = DeviceSampleReceived;
            if (sampleEvent != null)
            {
                sampleEvent(this, new DeviceUpdateEventArg(newSampleCount));
            }
        }

        // IDisposable
        private bool disposed = false;
        private SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);

        /// <summary>
        /// Closes the active serial port, if there is one, before the disposed-flag logic runs.
        /// </summary>
        public void Dispose()
        {
            this.DisconnectPort();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeated calls return early, and the handle is released only when disposing is true.
        /// </summary>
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

        protected void DisconnectPort()
        {
            if(active_port != null)
            {
                active_port.Close();
            }
        }

        /// <summary>
        /// Returns whole seconds since time_on, with fractions truncated by the cast. With isTotal
        /// the stored total is added, so 90 s in this session plus a stored 600 returns 690.
        /// </summary>
        public int GetUptime(bool isTotal)
        {
            if(isTotal == false)
            {
                return (int)(DateTime.Now - this.time_on).TotalSeconds;
            }
            else
            {
                return (int)(DateTime.Now - this.time_on).TotalSeconds + this.time_on_total;
            }
        }

        public void SetUptime(string stored_value)
        {
            // Null and non-numeric text both count as a failed parse, so neither one throws.
            Int32.TryParse(stored_value, out this.time_on_total); // set to incoming value or 0
        }

        /// <summary>
        /// Serializes the list as a JSON array. A null list gives the text "null", which
        /// SetLightTime turns back into an empty list.
        /// </summary>
        public string GetLightTime()
        {
            return JsonConvert.SerializeObject(this.time_on_light);
        }

        public void SetLightTime(string stored_value)
        {
            if(stored_value == "null")
            {
                this.time_on_light = new List<int>();
                return;
            }

            // Invalid JSON is only reported to the console, and the previous list stays in place.
            try
            {
                this.time_on_light = JsonConvert.DeserializeObject<List<int>>(stored_value);
            }
            catch (Exception)
            {
                Console.WriteLine("Invalid array string");
            }
        }

        /// <summary>
        /// Returns -1 for an index outside the list or when no list is set, because the indexer's
        /// exceptions are caught.
        /// </summary>
        public int GetLightTimeIndex(int i)
        {
            try
            {
                return this.time_on_light[i];
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Only overwrites existing entries. An index beyond the list is ignored rather than
        /// growing it.
        /// </summary>
        public void SetLightTimeIndex(int i, int time)
        {
            try
            {
                this.time_on_light[i] = time;
            }
            catch (Exception)
            {
                return;
            }
        }

        public void DumpLog()
        {

        }

        // used when the device is in local read mode
        public bool DeviceSwapper_Read()
        {
            // Returns true in every case. A request made while a reading runs is ignored.
            if (device_state == 2) // swapped in reading in progress
                return true;

            // Only a Dep_Device_CCFv1 starts a reading. Other device types fall through and still
            // report true.
            if(this is Dep_Device_CCFv1)
                ((Dep_Device_CCFv1)this).ReadADC();

            return true;
        }
    }
}
