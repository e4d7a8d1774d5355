/*
 * Exercises the series selector, the sample data window, sample and series edits in the data file,
 * and the device window fed with instrument frames. DeviceWindowTests builds CCFv1 devices with
 * their port-search timer stopped and hands frames straight to the private ResponseSwitchboard, so
 * readings arrive as if from a serial port, with no hardware. Window then sends a register frame
 * and waits for the read button to show "Read sample" before a test uses the window. Tests that
 * put devices or windows into the device manager or Program's tables remove them in finally
 * blocks, because the status window's ticks and later tests read the same shared tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BraraTra.Tests
{
    [Collection("app")]
    public class SampleWindowTests
    {
        static Dep_Device Device(string id)
        {
            // The device name equals its id, so window titles read like "Series A (DEV1)".
            return new Dep_Device() { device_id = id, device_name = id };
        }

        static void Click(Control form, string button)
        {
            UI.Find<Button>(form, button).PerformClick();
        }

        static List<string> Names(string device, string series = "")
        {
            // The default empty series lists rows from every series of the device.
            return Dep_Config.RetrieveSampleData(device, series).Select(s => s["Series"] + "/" + s["Sample"]).OrderBy(s => s).ToList();
        }

        [Fact]
        public void SeriesSelectorListsEverySeriesWithItsDeviceAndOpensOne()
        {
            UI.Run(() =>
            {
                App.Reset();
                App.SaveReading("DEV1", "Series A", "s1");
                App.SaveReading("DEV2", "Series B", "s1");
                // Only DEV2 gets a display name; DEV1 is listed under its id.
                Dep_Config.UpdateDeviceEntry(new Dep_Device() { device_id = "DEV2", device_name = "Fluorometer 2" });

                form_series_selector selector = new form_series_selector();
                selector.Show();
                ListView list = UI.Find<ListView>(selector, "list_series");
                // The expected order has each named series with its device name or id, then one
                // "All samples" entry per device, with DEV2's entries first in both groups.
                Assert.Equal(new[] { "Series B|Fluorometer 2", "Series A|DEV1", "All samples|Fluorometer 2", "All samples|DEV1" },
                    list.Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + "|" + i.SubItems[1].Text));

                list.Items[1].Selected = true;
                // Opening a series closes the selector and adds a sample window titled with the
                // series and the device, holding Series A's single row.
                UI.Call(selector, "OpenSeries", null, EventArgs.Empty);
                Assert.True(selector.IsDisposed);
                form_sample_data samples = Program.active_sample_data_forms.Last();
                Assert.Equal("Series A (DEV1)", samples.Text);
                Assert.Equal(1, UI.Find<ListView>(samples, "list_samples").Items.Count);
                samples.Close();
            });
        }

        [Fact]
        public void SampleWindowEditsDeletesAndRenames()
        {
            UI.Run(() =>
            {
                App.Reset();
                App.SaveReading("DEV1", "Series A", "s1");
                App.SaveReading("DEV1", "Series A", "s2");
                form_sample_data form = new form_sample_data("Series A", Device("DEV1"));
                form.Show();
                ListView list = UI.Find<ListView>(form, "list_samples");
                Label message = UI.Find<Label>(form, "label_message");
                // Column 1 holds the sample name. The lookup is repeated before each action,
                // because the list is refilled after every change.
                Func<string, int> row = name => list.Items.Cast<ListViewItem>().First(i => i.SubItems[1].Text == name).Index;

                list.Items[row("s1")].Selected = true;
                UI.Find<TextBox>(form, "text_sample_name").Text = " ";
                Click(form, "button_rename_sample");
                // A name of only whitespace is rejected at once, with no write.
                Assert.Equal("Sample name cannot be empty!", message.Text);
                UI.Find<TextBox>(form, "text_sample_name").Text = "s1 renamed";
                Click(form, "button_rename_sample");
                // The rename completes asynchronously, so the loop is pumped until the data file
                // shows it.
                UI.Pump(() => Names("DEV1").Contains("Series A/s1 renamed"));
                Assert.Equal(new List<string> { "Series A/s1 renamed", "Series A/s2" }, Names("DEV1"));

                list.Items[row("s2")].Selected = true;
                // Selecting s2 selects the editable sample-volume condition; the "_canEdit" suffix
                // is part of the item's text.
                Assert.Equal("Sample Volume (in μL) _canEdit", UI.Find<ComboBox>(form, "combo_condition").SelectedItem);
                UI.Find<TextBox>(form, "text_condition").Text = "5";
                Click(form, "button_change_condition");
                // Column 4 shows the conditions, now starting with the new volume of 5.
                UI.Pump(() => list.Items[row("s2")].SubItems[4].Text.StartsWith("Sample Volume (in μL): 5, "));
                list.Items[row("s2")].Selected = true;
                UI.Find<TextBox>(form, "text_misc").Text = "diluted twice";
                Click(form, "button_change_misc");
                UI.Pump(() => list.Items[row("s2")].SubItems[5].Text == "diluted twice");
                // Both edits replace the s2 row rather than adding one, so the device still has
                // two rows.
                Assert.Equal(2, Dep_Config.RetrieveSampleData("DEV1").Count);

                list.Items[row("s1 renamed")].Selected = true;
                Click(form, "button_delete_sample");
                UI.Pump(() => list.Items.Count == 1);

                UI.Find<TextBox>(form, "text_series_name").Text = "";
                Click(form, "button_rename_series");
                // An empty series name is rejected the same way as an empty sample name.
                Assert.Equal("Series name cannot be empty!", message.Text);
                UI.Find<TextBox>(form, "text_series_name").Text = "Series Z";
                Click(form, "button_rename_series");
                // The title follows the rename once it completes.
                UI.Pump(() => form.Text == "Series Z (DEV1)");
                Assert.Equal(new List<string> { "Series Z/s2" }, Names("DEV1"));
                Panel latest = UI.Field<Panel>(Program.active_form_sync, "panel_latest_readings");
                // The sync window's latest-readings panel shows the new series name, and it loses
                // it again once the series is deleted below.
                Assert.Contains(latest.Controls.Cast<Control>(), c => c.Text == "Series Z");

                Click(form, "button_delete_series");
                UI.Pump(() => list.Items.Count == 0);
                Assert.DoesNotContain(latest.Controls.Cast<Control>(), c => c.Text == "Series Z");
                form.Close();
            });
        }

        [Fact]
        public void AllSamplesShowsEverySeriesOfTheDevice()
        {
            UI.Run(() =>
            {
                App.Reset();
                App.SaveReading("DEV1", "Series A", "s1");
                App.SaveReading("DEV1", "Series B", "s1");
                form_sample_data form = new form_sample_data("All samples", Device("DEV1"));
                // "All samples" lists rows from both series, and renaming a series is disabled
                // there.
                Assert.Equal(2, UI.Find<ListView>(form, "list_samples").Items.Count);
                Assert.False(UI.Find<Button>(form, "button_rename_series").Enabled);
                form.Close();
            });
        }

        [Fact]
        public void SampleEditsKeepOneActiveRowAndUnknownDeletesChangeNothing()
        {
            UI.Run(() =>
            {
                App.Reset();
                App.SaveReading("DEV1", "Series A", "s1");
                App.SaveReading("DEV1", "Series A", "s1", "2600");
                // Saving the same series and sample again leaves one active row.
                Assert.Equal(1, App.Count("SELECT count(*) FROM sample WHERE active = TRUE"));

                string old_verify = Dep_Config.RetrieveSampleData("DEV1")[0]["HiddenID"];
                // The edit names the row by its HiddenID, and the row that replaces it keeps the
                // reading 2600 but gets a new HiddenID.
                Assert.True(UI.Wait(Dep_Config.UpdateSampleEntry(Device("DEV1"), new Dictionary<string, string>() { { "series", "Series A" }, { "sample", "s1" }, { "verify", old_verify } }, new Dictionary<string, string>() { { "exp_misc", "edited" } })));
                var rows = Dep_Config.RetrieveSampleData("DEV1");
                Assert.Single(rows);
                Assert.Equal("edited", rows[0]["exp_misc"]);
                Assert.Equal("2600", rows[0]["Reading"]);
                Assert.NotEqual(old_verify, rows[0]["HiddenID"]);
                // No active row is left under the old verify value.
                Assert.Equal(0, App.Count("SELECT count(*) FROM sample WHERE active = TRUE AND verify = '" + old_verify + "'"));

                // Deleting a sample that does not exist still reports success and removes nothing.
                Assert.True(UI.Wait(Dep_Config.UpdateSampleEntry(Device("DEV1"), new Dictionary<string, string>() { { "series", "Series A" }, { "sample", "unknown" } }, null, true)));
                Assert.Single(Dep_Config.RetrieveSampleData("DEV1"));
            });
        }

        [Fact]
        public void SeriesChangesKeepTheOriginalWhenUnregisteredAndStayWithinUserAndDevice()
        {
            UI.Run(() =>
            {
                App.Reset();
                // Rows for another user and for another device share the series name, so the
                // changes below can be seen staying within user and device.
                Dep_Config.currentuser = "other@example.com";
                App.SaveReading("DEV1", "Series A", "theirs");
                Dep_Config.currentuser = "!local";
                App.SaveReading("DEV1", "Series A", "s1");
                App.SaveReading("DEV2", "Series A", "s1");

                // Sync on but no server: the copy is not registered, so the original stays
                Dep_Config.sync_enabled = 1;
                // The rename fails and Series A still holds s1.
                Assert.False(UI.Wait(Dep_Config.UpdateSeriesEntry(Device("DEV1"), "Series A", 4, "Series B")));
                Assert.Contains("Series A/s1", Names("DEV1", "Series A"));

                Dep_Config.sync_enabled = 4;
                // Deleting "All samples" in mode 5 clears only DEV1's rows for the current user.
                Assert.True(UI.Wait(Dep_Config.UpdateSeriesEntry(Device("DEV1"), "All samples", 5)));
                Assert.Empty(Names("DEV1"));
                Assert.Equal(new List<string> { "Series A/s1" }, Names("DEV2"));
                Assert.Equal(1, App.Count("SELECT count(*) FROM sample WHERE active = TRUE AND user = 'other@example.com'"));
            });
        }
    }

    [Collection("app")]
    public class DeviceWindowTests
    {
        // A CCFv1 device whose port search is stopped: its frames are handed in as the port would
        internal static Dep_Device_CCFv1 Device(string id)
        {
            // The number 260 shows up as COM260 in the device's name once it registers.
            Dep_Device_CCFv1 device = new Dep_Device_CCFv1(260, id);
            ((System.Timers.Timer)typeof(Dep_Device).GetProperty("timer_find_device", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device)).Stop();
            return device;
        }

        static void Frames(Dep_Device_CCFv1 device, params string[] frames)
        {
            foreach (string frame in frames)
                UI.Call(device, "ResponseSwitchboard", frame);
        }

        static string[] Reading(params string[] data)
        {
            // Each reading's 8 points come before its value, as the instrument sends them
            return data.SelectMany(d => Enumerable.Repeat("sample", 8).Concat(new[] { "cData" + d })).Concat(new[] { "cDataEnd" }).ToArray();
        }

        static form_device Window(Dep_Device_CCFv1 device)
        {
            form_device form = new form_device(device);
            // Reading Handle creates the window's handle without showing the form.
            IntPtr handle = form.Handle;
            // This register frame validates the device, as RegisterFramesValidateTheDevice shows,
            // after which the read button becomes ready.
            Frames(device, "cReg|32|1|1|43");
            UI.Pump(() => UI.Find<Button>(form, "button_read").Text == "Read sample");
            return form;
        }

        [Fact]
        public void FinishedReadingIsShownAndSavedOnceUnderItsNames()
        {
            UI.Run(() =>
            {
                App.Reset();
                Dep_Device_CCFv1 device = Device("READDEV");
                form_device form = Window(device);
                Assert.True(form.SetSeriesSample("series", "Series R"));
                Assert.True(form.SetSeriesSample("sample", "r1"));
                Assert.True(form.SetSeriesSample("svol", "3"));
                Assert.True(form.SetSeriesSample("bvol", "7"));
                // A non-numeric volume, an empty series and an unknown key are all refused. The
                // accepted svol sets device.sample_volume to 3.
                Assert.False(form.SetSeriesSample("svol", "three"));
                Assert.False(form.SetSeriesSample("series", ""));
                Assert.False(form.SetSeriesSample("colour", "red"));
                Assert.Equal(3, device.sample_volume);

                // The buffer is cleared so that only this reading's events are searched. State 2
                // is set directly, in place of pressing Read.
                Dep_Browser_Listener.browser_buffer.Clear();
                device.device_state = 2;
                Frames(device, Reading("0.5:0.25", "0.75:0.25", "1:0.25"));
                UI.Pump(() => Dep_Config.RetrieveSampleData("READDEV").Count == 1 && Dep_Browser_Listener.browser_buffer.ToString().Contains("progress_complete"));
                // The short idle gives a second save time to appear before Single is checked.
                UI.Idle(300);

                var saved = Dep_Config.RetrieveSampleData("READDEV");
                Assert.Single(saved);
                Assert.Equal("Series R", saved[0]["Series"]);
                Assert.Equal("r1", saved[0]["Sample"]);
                // The differences 0.25, 0.5 and 0.75 give 250000, 500000 and 750000, whose mean is
                // 500000.
                Assert.Equal("500000", saved[0]["Reading"]);
                // The dilution factor is stored inside the exp_conditions JSON, formatted to two
                // decimals.
                Assert.Contains("\"Dilution Factor\":\"3.33\"", saved[0]["exp_conditions"]);
                Assert.Equal(100, UI.Find<ProgressBar>(form, "progress_read").Value);
                Assert.StartsWith("Reading: 500000", UI.Find<Label>(form, "label_results").Text);
                Assert.Contains(UI.Find<ListBox>(form, "list_series").Items.Cast<string>(), s => s == "Series R");
                form.Close();
            });
        }

        [Fact]
        public void FailedOrUnnamedReadingsAreNotSaved()
        {
            UI.Run(() =>
            {
                App.Reset();
                Dep_Device_CCFv1 device = Device("FAILDEV");
                form_device form = Window(device);
                form.Show();

                Click(form, "button_read");
                // Reading without names shows the message and leaves the device in state 1.
                Assert.Equal("Series and sample names cannot be empty!", UI.Find<Label>(form, "label_message").Text);
                Assert.Equal(1, device.device_state);

                form.SetSeriesSample("series", "Series F");
                form.SetSeriesSample("sample", "f1");
                Dep_Browser_Listener.browser_buffer.Clear();
                device.device_state = 2;
                Frames(device, Reading("0.5:0.25", "0.75:0.25"));
                // Two readings are not enough: the result reads "Failed to complete", the event
                // carries id -1, and nothing is saved.
                UI.Pump(() => UI.Find<Label>(form, "label_results").Text.StartsWith("Reading: Failed to complete"));
                Assert.Contains("\"id\":\"-1\"", Dep_Browser_Listener.browser_buffer.ToString());
                Assert.Empty(Dep_Config.RetrieveSampleData("FAILDEV"));
                form.Close();
            });
        }

        static void Click(Control form, string button)
        {
            UI.Find<Button>(form, button).PerformClick();
        }

        [Fact]
        public void PortalReadFillsTheWindowAndItsResultReachesTheEventStream()
        {
            UI.Run(() =>
            {
                App.Reset();
                // The listener must be up, since the read request comes through it.
                if (Dep_Browser_Listener.active_port < 0)
                    Assert.True(Dep_Browser_Listener.StartListener());
                Dep_Device_CCFv1 device = Device("WEBDEV");
                form_device form = Window(device);
                // A port that is not open: the read request reaches the device, whose write then fails
                typeof(Dep_Device).GetProperty("active_port", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(device, new System.IO.Ports.SerialPort("COM262"));
                // A device still being validated holds the status window's rescan, which finds no port here and would drop it
                Program.active_device_manager.devices_pending[260] = "WEBDEV";
                // The device and its window are registered by id so the listener can find them.
                Program.active_device_manager.devices_valid["WEBDEV"] = device;
                Program.active_device_forms["WEBDEV"] = form;
                try
                {
                    // The request runs on a worker thread, so the UI thread can keep pumping while
                    // the listener handles it.
                    var request = System.Threading.Tasks.Task.Run(() => ProgramTests.Post("cmd=request_dRead&key=%21local&id=WEBDEV&series=Web%20series&sample=w1&add_param=" + Uri.EscapeDataString("{\"svol\":\"4\",\"bvol\":\"6\"}")));
                    UI.Pump(() => request.IsCompleted);
                    // add_param's svol of 4 is applied, and the device enters reading state 2.
                    Assert.Equal(4, device.sample_volume);
                    Assert.Equal(2, device.device_state);

                    Dep_Browser_Listener.browser_buffer.Clear();
                    Frames(device, Reading("0.5:0.25", "0.75:0.25", "1:0.25"));
                    UI.Pump(() => Dep_Browser_Listener.browser_buffer.ToString().Contains("progress_complete"));
                    // A completed portal read posts id 100, where a failed read posts -1.
                    Assert.Contains("\"id\":\"100\"", Dep_Browser_Listener.browser_buffer.ToString());
                    // The row is saved under the series and sample names from the request.
                    Assert.Equal(new[] { "Web series/w1" }, Dep_Config.RetrieveSampleData("WEBDEV").Select(r => r["Series"] + "/" + r["Sample"]));
                }
                finally
                {
                    // The cleanup runs even on failure, so later status ticks do not find this
                    // device or its window.
                    Program.active_device_manager.devices_valid.Remove("WEBDEV");
                    Program.active_device_manager.devices_pending.Remove(260);
                    Program.active_device_forms.Remove("WEBDEV");
                    form.Close();
                }
            });
        }

        [Fact]
        public void ClosingHidesTheWindowUntilTheDeviceDisconnects()
        {
            UI.Run(() =>
            {
                Dep_Device_CCFv1 device = Device("HIDEDEV");
                form_device form = Window(device);
                form.Show();

                // A user close routed through the sync window's DeviceFormClear handler is
                // cancelled, so the window stays open.
                FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
                UI.Call(Program.active_form_sync, "DeviceFormClear", form, closing);
                Assert.True(closing.Cancel);

                // Once the device reports -1, the window is disposed and simply_hide is cleared.
                device.device_state = -1;
                UI.Pump(() => form.IsDisposed);
                Assert.False(form.simply_hide);
            });
        }

        [Fact]
        public void StatusWindowListsEachValidDeviceWhileItsRegistrationWaits()
        {
            UI.Run(() =>
            {
                // Reset with sync at 1 sends each new device's registration to the server.
                App.Reset("!local", 1);
                Dep_Device_CCFv1 first = Device("TICKDEV1"), second = Device("TICKDEV2");
                Frames(first, "cReg|32|1|1|43");
                Frames(second, "cReg|32|1|1|43");
                Panel list = UI.Field<Panel>(Program.active_form_sync, "panel_device_list");
                // Every call is answered with "{}"; the test relies on the first registration
                // still waiting when the second tick runs.
                using (new ScriptedServer(path => "{}", 1500))
                {
                    // A device still being validated holds the rescan, which finds no port here
                    Program.active_device_manager.devices_pending[260] = "TICKDEV1";
                    try
                    {
                        Program.active_device_manager.devices_valid["TICKDEV1"] = first;
                        UI.Call(Program.active_form_sync, "StatusDeviceTick", null, EventArgs.Empty);
                        // Another device validates and the timer ticks while the registration waits
                        Program.active_device_manager.devices_valid["TICKDEV2"] = second;
                        UI.Call(Program.active_form_sync, "StatusDeviceTick", null, EventArgs.Empty);
                        // After the idle, each device has exactly one link label in the device
                        // list, named linklabel_d followed by its id.
                        UI.Idle(3500);
                        Assert.Single(list.Controls.Find("linklabel_dTICKDEV1", true));
                        Assert.Single(list.Controls.Find("linklabel_dTICKDEV2", true));
                    }
                    finally
                    {
                        Program.active_device_manager.devices_pending.Remove(260);
                        foreach (string id in new[] { "TICKDEV1", "TICKDEV2" })
                        {
                            Program.active_device_manager.devices_valid.Remove(id);
                            if (Program.active_device_forms.ContainsKey(id))
                            {
                                // simply_hide is cleared first, so Close really closes the window
                                // rather than hiding it.
                                Program.active_device_forms[id].simply_hide = false;
                                Program.active_device_forms[id].Close();
                                Program.active_device_forms.Remove(id);
                            }
                        }
                    }
                }
            });
        }

        [Fact]
        public void RegisterFramesValidateTheDevice()
        {
            Dep_Device_CCFv1 device = Device("REGDEV");
            Frames(device, "cReg|32|1|1|43");
            // A matching register frame sets device_valid to 1 and builds the name from the id and
            // COM260.
            Assert.Equal(1, device.device_valid);
            Assert.Equal("CytoCite Fluorometer (Id: REGDEV, Port: COM260)", device.device_name);

            Dep_Device_CCFv1 wrong = Device("BADREG");
            // A port object is set by reflection so there is one to clear. A frame ending in 44
            // leaves the device invalid and sets active_port to null.
            typeof(Dep_Device).GetProperty("active_port", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wrong, new System.IO.Ports.SerialPort("COM261"));
            Frames(wrong, "cReg|32|1|1|44");
            Assert.Equal(0, wrong.device_valid);
            Assert.Null(typeof(Dep_Device).GetProperty("active_port", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wrong));
            wrong.Dispose();
        }

        [Fact]
        public void DataFramesGiveScaledDifferencesMeanAndPopulationDeviation()
        {
            Dep_Device_CCFv1 device = Device("DATADEV");
            device.sample_volume = 3;
            device.buffer_volume = 7;
            Frames(device, "cData0.5:0.25", "cData0.25:0.5", "cData1:0.25");
            // The frames give 250000, 0 and 750000: differences scaled by a million, with the
            // negative difference of 0.25:0.5 held at zero.
            Assert.Equal(new List<float> { 250000, 0, 750000 }, device.sample_results);

            Frames(device, "cDataEnd");
            // The mean is (250000 + 0 + 750000) / 3 = 333333.33…, which prints as 333333.34 from
            // float arithmetic.
            Assert.Equal("333333.34", device.output_buffer["Reading"]);
            // Population deviation is the square root of (83333² + 333333² + 416667²) / 3, about
            // 311804.78, which is 93.54% of the mean. After the end frame the state returns to 1.
            Assert.Equal("311804.78 (93.54%)", device.output_buffer["Standard Deviation"]);
            Assert.Equal(1, device.device_state);

            // The instrument's decimal point is read as one under a culture with a decimal comma
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under de-DE the decimal separator is a comma, yet "0.5:0.25" still gives 250000.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try { Frames(device, "cData0.5:0.25"); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(250000, device.sample_results.Last());

            device.output_buffer.Clear();
            // With only that single value before this end frame, both the reading and the
            // deviation show "Failed to complete".
            Frames(device, "cDataEnd");
            Assert.Equal("Failed to complete", device.output_buffer["Reading"]);
            Assert.Equal("Failed to complete", device.output_buffer["Standard Deviation"]);
        }
    }
}
