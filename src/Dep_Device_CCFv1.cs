/*
 * Runs a CCFv1 instrument over a serial port, from discovery to a finished reading. A 250 ms timer
 * tries to open the port, and each opened port is handed down a chain of DataReceived handlers.
 * ValidateDevicePassword checks the greeting and sends the wake byte, and ValidateDeviceWakeup
 * waits for WOKE and requests the registers. HandleMISO then splits all later traffic on "^.^" and
 * passes each complete message to ResponseSwitchboard. A failed greeting, wake or register check
 * closes the port and re-enables the timer, while a correct register dump sets device_valid to 1.
 * ReadADC starts a reading: cData replies fill sample_results, and cDataEnd turns them into
 * output_buffer fields.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BraraTra
{
    public class Dep_Device_CCFv1 : Dep_Device
    {
        /// <summary>
        /// Command byte sequences keyed by name. The writes in this class send only the first byte
        /// of an entry.
        /// </summary>
        private static Dictionary<string, byte[]> device_commands = new Dictionary<string, byte[]>()
        {
            { "wake",               new byte[] { 0x01 } },
            { "led_on",             new byte[] { 0x02, 0x01 } },
            { "led off",            new byte[] { 0x02, 0x00 } },
            { "adc_calibrate",      new byte[] { 0x03 } },
            { "adc_register_read",  new byte[] { 0x04 } },
            { "adc_data_read",      new byte[] { 0x05 } },
        };

        /// <summary>
        /// The exact trimmed register dump that marks a correctly initialized device. Any other
        /// cReg reply fails the device.
        /// </summary>
        private const string proper_ini_register = "cReg|32|1|1|43";

        /// <summary>
        /// Collects partial serial text between DataReceived events. Each handshake stage clears it
        /// once it is done with it.
        /// </summary>
        private string serialBuffer { get; set; } = "";
        /// <summary>
        /// User-entered volumes, -1 until set. They only feed the dilution factor and
        /// exp_conditions, not the readings.
        /// </summary>
        public float sample_volume { get; set; } = -1;
        public float buffer_volume { get; set; } = -1;

        /// <summary>
        /// Sets identity and sample layout, then starts the port search at once, so the device is
        /// not usable until device_valid becomes 1. With 3 counts of 8 points, sample_points is 24.
        /// </summary>
        public Dep_Device_CCFv1(int uport, string id)
        {
            Console.WriteLine(id + " starting initialization...");

            this.device_id = id;
            this.device_port = "COM" + uport.ToString();
            this.device_port_int = uport;
            this.device_type = "CytoCite Fluorometer";

            this.sample_count_max = 3;
            this.sample_points_per_count = 8;
            this.sample_points = this.sample_count_max * this.sample_points_per_count;

            this.output_buffer.Clear();

            this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Attempting to connect to device "
                + this.device_id
                + " at port "
                + this.device_port);

            this.InitializeDevice();
        }

        public void InitializeDevice()
        {
            this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Starting CCFv1 device initialization sequence...");

            // Uptime is counted from here, before any connection succeeds.
            this.time_on = DateTime.Now;

            // Elapsed runs on a thread-pool thread, so the handshake and the validity event run
            // off the caller's thread. For this reason the manager locks around its lists.
            this.timer_find_device = new System.Timers.Timer();
            this.timer_find_device.Interval = 250;
            this.timer_find_device.Elapsed += FindDevicePort;
            this.timer_find_device.Enabled = true;
        }

        private void FindDevicePort(Object sender, EventArgs e)
        {
            Console.WriteLine("Trying to connect to " + this.device_port);

            // Disabled first so only one attempt runs at a time. Each failure path turns it back
            // on.
            this.timer_find_device.Enabled = false;

            // Gives up after conn_max + 1 attempts (counts 0 through 10), each a failed open or an
            // open whose greeting, wake or registers failed. device_valid -1 tells the manager to
            // dispose the device and clear its pending entry.
            if (this.conn_attempts > conn_max)
            {
                this.device_valid = -1;
                return;
            }
            
            // Uses 9600 baud, 8 data bits, no parity and one stop bit, with DTR and RTS raised and
            // no handshake.
            SerialPort cur_port = new SerialPort(this.device_port, 9600, Parity.None, 8, StopBits.One);
            cur_port.DtrEnable = true;
            cur_port.Handshake = Handshake.None;
            cur_port.RtsEnable = true;

            try
            {
                if (!cur_port.IsOpen)
                {
                    this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Trying " + cur_port.PortName);
                    cur_port.Open();
                    this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Connected to port " + cur_port.PortName);

                    // A successful open leaves the timer off. From here the greeting handler
                    // decides whether to retry.
                    cur_port.DataReceived += ValidateDevicePassword;
                    this.conn_attempts++;
                    return;
                }
            }
            catch (Exception exc)
            {
                this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: " + exc.ToString());
                Console.WriteLine(exc);
            }

            // Reached only when opening threw. The next attempt follows after 250 ms.
            this.timer_find_device.Enabled = true;
            this.conn_attempts++;
        }

        private void ValidateDevicePassword(Object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = sender as SerialPort;

            // ReadExisting returns only what has arrived so far, so the greeting may span several
            // events until 16 characters are buffered.
            this.serialBuffer += sp.ReadExisting();

            if (this.serialBuffer.Length < 16) // wait until proper identifier length has bee reached
                return;

            // The greeting must begin with CCFv1 at index 0, so leading noise fails the check.
            if (this.serialBuffer.IndexOf("CCFv1") == 0)
            {
                this.active_port = sp;
                this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Device type verified as CCFv1");

                // The handler is detached after the wake byte is sent, so later bytes are left for
                // the polling loop in ValidateDeviceWakeup.
                this.active_port.Write(device_commands["wake"], 0, 1);
                sp.DataReceived -= ValidateDevicePassword;

                this.ValidateDeviceWakeup();
            }
            else
            {
                this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Device type did not match CCFv1");

                // A mismatch closes this port and retries through the timer; the open counted
                // towards conn_max.
                sp.Close();
                this.timer_find_device.Enabled = true;
            }

            this.serialBuffer = "";
        }

        /// <summary>
        /// Polls every 250 ms up to wake_max times, about 2.5 s, on every wake cycle.
        /// </summary>
        private async void ValidateDeviceWakeup()
        {
            this.wake_attempts = 0;
            while (this.wake_attempts < wake_max)
            {
                this.serialBuffer += this.active_port.ReadExisting();

                while (this.serialBuffer.Length > 0 && this.serialBuffer[0] != 'W') // trash all characters until 'W' is found
                    this.serialBuffer = this.serialBuffer.Substring(1, this.serialBuffer.Length - 1);

                // After the trimming, the reply must begin with WOKE; a partial WOKE stays
                // buffered for the next poll. Once WOKE is found, the register read is sent and
                // HandleMISO takes over all further input.
                if (this.serialBuffer.IndexOf("WOKE") == 0)
                {
                    this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Proper response received...");
                    this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Sending initialization commands...");

                    this.active_port.Write(device_commands["adc_register_read"], 0, 1);
                    this.active_port.DataReceived += HandleMISO;

                    this.serialBuffer = "";
                    return;
                }

                this.wake_attempts++;
                await System.Threading.Tasks.Task.Delay(250);
            }

            // All wake polls ran out, so the port is dropped and the search timer restarts. This
            // costs another connection attempt.
            this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Device power up sequence failed");

            this.active_port.Close();
            this.active_port = null;
            this.timer_find_device.Enabled = true;
            this.serialBuffer = "";
        }

        private void HandleMISO(Object sender, SerialDataReceivedEventArgs e)
        {
            this.serialBuffer += this.active_port.ReadExisting();

            // Messages end with "^.^", so every segment except the last is complete. For
            // "cReg|...^.^sam" the register message is handled and "sam" waits for the rest of its
            // text.
            string[] proper_responses = this.serialBuffer.Split(new string[] { "^.^" }, StringSplitOptions.None);

            if(proper_responses.Count() > 0)
            {
                for(int i = 0; i < proper_responses.Count() - 1; i++)
                {
                    ResponseSwitchboard(proper_responses[i]);
                }

                this.serialBuffer = proper_responses.Last();
            }
        }

        /// <summary>
        /// The order of the checks matters: cDataEnd is tested before the cData prefix, or the end
        /// marker would be parsed as a voltage. cReg matches on trimmed text, while SLEEP, sample
        /// and cData must start the raw segment.
        /// </summary>
        private void ResponseSwitchboard(string input)
        {
            if (input.Trim().IndexOf("cReg") == 0) // device registers
            {
                if (input.Trim() == proper_ini_register)
                {
                    // State is set before validity, so the device's state is already 1 when the
                    // manager's validity handler adds it.
                    this.device_state = 1;
                    this.device_valid = 1;
                    this.device_name = this.device_type + " (Id: " + this.device_id + ", Port: " + this.device_port + ")";

                    this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Device registers valid (" + input.Trim() + "). Reading enabled.");
                }
                else
                {
                    this.device_startup_log.Add("[" + DateTime.Now.ToString() + "]: Error! Device did not initialize correctly! (" + input.Trim() + " <> " + proper_ini_register + ")");

                    // A wrong register set restarts the search. device_valid is left unchanged, so
                    // the manager keeps the device pending.
                    this.active_port.Close();
                    this.active_port = null;
                    this.timer_find_device.Enabled = true;
                }
            }
            else if (input.IndexOf("SLEEP") == 0) // device sleeps
            {
                this.device_log.Add("[" + DateTime.Now.ToString() + "]: SLEEPING");
                // State 3 keeps the device readable, because ReadADC refuses only state 2.
                this.device_state = 3;
            }
            else if (input.Trim() == "CCFv1")
            {
                // do nothing because the device should be in read mode
            }
            else if(input.IndexOf("sample") == 0)
            {
                // Each sample notice goes through the sample_count setter, so subscribers see
                // progress during a reading.
                this.sample_count++;
            }
            else if (input.Trim() == "cDataEnd")
            {
                this.CalculateSampleMetrics();
            }
            else if (input.IndexOf("cData") == 0)
            {
                this.ProcessVoltage(input);
            }
            else
            {
                Console.WriteLine(input);
                this.device_log.Add("[" + DateTime.Now.ToString() + "]: " + input);
            }

            return;
        }

        public void ReadADC()
        {
            // Needs a connected active_port. A call made while state is 2 is ignored.
            if (this.device_state == 2) // reading in progress
                return;

            // Results and output fields are cleared first because CalculateSampleMetrics adds
            // keys, and adding a key left from the last reading would throw.
            this.sample_results.Clear();
            this.output_buffer.Clear();

            // The backing field is zeroed before the property so that the setter's guard passes (0
            // < 8 × (0 + 1)). The setter then accepts the reset and raises the event with 0.
            this.internal_sample_count = 0;
            this.sample_count = 0;
            this.device_state = 2; // reading in progress

            this.active_port.Write(device_commands["adc_data_read"], 0, 1);
        }

        private void ProcessVoltage(string input)
        {
            if (input.IndexOf("cData") == -1 || input.IndexOf(":") == -1)
            {
                this.device_log.Add("[" + DateTime.Now.ToString() + "]: Invalid reading: " + input);
                return;
            }

            // Expects "cData<pos>:<neg>" with a period as the decimal separator, whatever the
            // culture. A missing second value throws and is logged as invalid.
            string[] nums = input.Replace("cData", "").Split(':');
            try
            {
                float pos = float.Parse(nums[0], CultureInfo.InvariantCulture);
                float neg = float.Parse(nums[1], CultureInfo.InvariantCulture);

                // Scales the difference by one million and clamps negative differences to 0.
                // "cData0.00125:0.001" gives about 250, while swapped values give 0.
                float result = (pos - neg) * 1000000;

                if(pos < neg)
                {
                    result = 0;
                }

                this.device_log.Add("[" + DateTime.Now.ToString() + "]: ADC reading: " + result + "(" + input + ")");
                this.sample_results.Add(result);
            }
            catch (Exception)
            {
                this.device_log.Add("[" + DateTime.Now.ToString() + "]: Invalid reading: " + input);
                return;
            }
        }

        private void CalculateSampleMetrics()
        {
            // The dilution factor is (sample + buffer) / sample, rounded to two places. 30 and 70
            // μL give 100/30 = 3.333, stored as 3.33.
            double dilution_factor = Math.Round((this.sample_volume + this.buffer_volume) / this.sample_volume * 100) / 100;
            string dilution_str = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "Sample Volume (in μL) _canEdit", this.sample_volume.ToString() }, { "Buffer Volume (in μL) _canEdit", this.buffer_volume.ToString() }, { "Dilution Factor", dilution_factor.ToString() } });

            // Any count other than exactly sample_count_max results (3 for this device) records a
            // failed reading, but the device still returns to state 1.
            if (this.sample_results.Count != this.sample_count_max)
            {
                this.device_log.Add("[" + DateTime.Now.ToString() + "]: Sample collection error! Sample number not correct (" + this.sample_results.Count + ")");

                this.output_buffer.Add("Reading", "Failed to complete");
                this.output_buffer.Add("Standard Deviation", "Failed to complete");
                this.output_buffer.Add("Timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                this.output_buffer.Add("exp_conditions", dilution_str);
                this.output_buffer.Add("exp_misc", "");

                this.device_state = 1;
                return;
            }

            float average = this.sample_results.Average();
            float sumOfSquaresOfDifferences = 0;
            foreach (float val in this.sample_results)
                sumOfSquaresOfDifferences += (float)Math.Pow((val - average), 2);
            // Population standard deviation, dividing by the count. Readings 10, 12 and 14 have
            // mean 12 and squared differences 4, 0 and 4, so the deviation is sqrt(8/3) ≈ 1.63,
            // shown as 1.63 (13.61%).
            float standardDeviation = (float)Math.Sqrt(sumOfSquaresOfDifferences / this.sample_results.Count);

            this.device_log.Add("[" + DateTime.Now.ToString() + "]: Average reading: " + average + " +/- " + standardDeviation);
            
            this.output_buffer.Add("Reading", Math.Round(average, 2).ToString());
            this.output_buffer.Add("Standard Deviation", Math.Round(standardDeviation, 2).ToString() + " (" + Math.Round((standardDeviation / average * 100), 2).ToString() + "%)");
            this.output_buffer.Add("Timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            this.output_buffer.Add("exp_conditions", dilution_str);
            this.output_buffer.Add("exp_misc", "");

            // Each completed reading adds 10 to light-time index 0. A missing list is created with
            // 10 as its first entry.
            try
            {
                if (this.time_on_light.Count < 1)
                {
                    this.time_on_light.Add(10);
                }
                else
                {
                    this.time_on_light[0] += 10;
                }
            }
            catch (NullReferenceException)
            {
                this.time_on_light = new List<int>() { 10 };
            }

            // State 1 is raised last, after output_buffer is filled, so a state-change listener
            // sees the finished fields.
            this.device_state = 1; // ready to read
        }
    }
}
