/*
 * Builds one device window in code at fixed pixel positions and ties it to the device's two
 * events. State changes set the read button's text and whether it can be pressed. A change into
 * the reading state and back out again runs FinishReading, which stores the result through
 * Dep_Config and reports it to the browser listener. Sample counts become a percentage on the
 * progress bar. The name and volume boxes can be filled by the user or by SetSeriesSample, and
 * ReadSample parses the volumes again before each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace BraraTra
{
  /// <summary>
  /// The window of one detected instrument: series and sample names and the volumes of a reading,
  /// the read button, its progress and result, and the device's series. Device events and the
  /// browser listener arrive off the UI thread and are marshalled onto it.
  /// </summary>
  public class form_device : System.Windows.Forms.Form
  {
    /// <summary>
    /// While the device is connected, closing the window only hides it (form_syncer's
    /// DeviceFormClear). A disconnect clears this and really closes it.
    /// </summary>
    public bool simply_hide = true;

    /// <summary>
    /// The instrument shown here. Its events are subscribed in the constructor and unsubscribed on
    /// FormClosed.
    /// </summary>
    private Dep_Device device;
    // Set when the device reports a reading in progress, cleared when it ends
    private bool reading_active = false;

    System.Windows.Forms.TextBox text_series;
    System.Windows.Forms.TextBox text_sample;
    System.Windows.Forms.TextBox text_svol;
    System.Windows.Forms.TextBox text_bvol;
    System.Windows.Forms.Button button_read;
    System.Windows.Forms.ProgressBar progress_read;
    System.Windows.Forms.Label label_results;
    System.Windows.Forms.Label label_message;
    System.Windows.Forms.ListBox list_series;

    public form_device (Dep_Device device)
    {
      this.device = device;

      // The resource name must match the embedded file's full manifest name. A null stream makes
      // the Icon constructor throw.
      Icon = new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BraraTra.Resources.Embedded.zenrimex.ico"));
      Text = device.device_name;
      BackColor = System.Drawing.SystemColors.Window;
      FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      ClientSize = new System.Drawing.Size(440, 500);

      System.Windows.Forms.Label label_header = new System.Windows.Forms.Label(); {
        label_header.Location = new System.Drawing.Point(10, 10);
        label_header.Size = new System.Drawing.Size(420, 26);
        label_header.Font = new System.Drawing.Font("Calibri Light", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_header.AutoEllipsis = true;
        label_header.Text = device.device_name;
      }
      Controls.Add(label_header);

      // Rows are 30 pixels apart, starting at 45. AddField puts the caption at the left and
      // returns the box placed at x 160.
      text_series = AddField("Series name", 45);
      text_sample = AddField("Sample name", 75);
      text_svol = AddField("Sample volume (µL)", 105);
      text_bvol = AddField("Buffer volume (µL)", 135);

      button_read = new System.Windows.Forms.Button(); {
        button_read.Location = new System.Drawing.Point(160, 170);
        button_read.Size = new System.Drawing.Size(270, 30);
        button_read.Name = "button_read";
        button_read.Click += new System.EventHandler(ReadSample);
      }
      Controls.Add(button_read);

      progress_read = new System.Windows.Forms.ProgressBar(); {
        progress_read.Location = new System.Drawing.Point(10, 210);
        progress_read.Size = new System.Drawing.Size(420, 12);
        // Matches ShowProgress, which caps its percentage at 100.
        progress_read.Maximum = 100;
        progress_read.Name = "progress_read";
      }
      Controls.Add(progress_read);

      label_message = new System.Windows.Forms.Label(); {
        label_message.Location = new System.Drawing.Point(10, 228);
        label_message.Size = new System.Drawing.Size(420, 20);
        label_message.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_message.ForeColor = System.Drawing.Color.FromArgb(170, 0, 0);
        label_message.Name = "label_message";
      }
      Controls.Add(label_message);

      label_results = new System.Windows.Forms.Label(); {
        label_results.Location = new System.Drawing.Point(10, 250);
        label_results.Size = new System.Drawing.Size(420, 90);
        label_results.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_results.Name = "label_results";
      }
      Controls.Add(label_results);

      list_series = new System.Windows.Forms.ListBox(); {
        list_series.Location = new System.Drawing.Point(10, 345);
        list_series.Size = new System.Drawing.Size(420, 145);
        list_series.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        list_series.Name = "list_series";
        list_series.MouseClick += new System.Windows.Forms.MouseEventHandler(OpenSeries);
      }
      Controls.Add(list_series);

      // Shows the state the device is in now, because the events below only report later changes.
      ShowDeviceState(device.device_state);
      LoadSeries();

      // Both handlers are removed on close, so the device stops calling BeginInvoke on a window
      // that has been disposed.
      device.DeviceStateChange += DeviceStateChanged;
      device.DeviceSampleReceived += DeviceSampleChanged;
      FormClosed += (sender, e) => {
        device.DeviceStateChange -= DeviceStateChanged;
        device.DeviceSampleReceived -= DeviceSampleChanged;
      };
    }

    System.Windows.Forms.TextBox AddField (string caption, int top)
    {
      System.Windows.Forms.Label label_caption = new System.Windows.Forms.Label(); {
        // The caption sits 3 pixels below the top of its box.
        label_caption.Location = new System.Drawing.Point(10, top + 3);
        label_caption.Size = new System.Drawing.Size(145, 20);
        label_caption.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_caption.Text = caption;
      }

      System.Windows.Forms.TextBox text_value = new System.Windows.Forms.TextBox(); {
        text_value.Location = new System.Drawing.Point(160, top);
        text_value.Width = 270;
        text_value.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
      }

      Controls.Add(label_caption);
      Controls.Add(text_value);
      return text_value;
    }

    // "All samples" and the device's series, newest first
    void LoadSeries ()
    {
      // Index 0 is always "All samples", which form_sample_data treats as every series of the
      // device.
      list_series.Items.Clear();
      list_series.Items.Add("All samples");

      foreach (string bundle in Dep_Config.RetrieveSeriesList(device.device_id))
        list_series.Items.Add(string.Join("!", bundle.Split('!').Skip(2)));
    }

    void OpenSeries (object sender, System.Windows.Forms.MouseEventArgs e)
    {
      if (list_series.SelectedItem == null)
        return;

      // Each click opens a new window, even for a series that is already open. Program tracks it
      // so a restart can close it, and the window removes itself when it closes.
      form_sample_data form_samples = new form_sample_data(list_series.SelectedItem.ToString(), device);
      form_samples.Show();
      Program.active_sample_data_forms.Add(form_samples);
    }

    void ShowMessage (string msg)
    {
      label_message.Text = msg;
    }

    // A volume goes into the text field and, for a CCFv1 device, into the device's reading
    bool SetVolume (System.Windows.Forms.TextBox field, string value)
    {
      float volume;
      // Parses with the current culture, so whether "2,5" or "2.5" is accepted depends on the
      // system's decimal separator. A value that fails to parse leaves both the box and the device
      // unchanged.
      if (!float.TryParse(value, out volume))
        return false;

      field.Text = value;
      if (device is Dep_Device_CCFv1)
      {
        // Only text_svol and text_bvol are passed in, so any field that is not the sample box is
        // the buffer box.
        if (field == text_svol)
          ((Dep_Device_CCFv1)device).sample_volume = volume;
        else
          ((Dep_Device_CCFv1)device).buffer_volume = volume;
      }
      return true;
    }

    /// <summary>
    /// Sets "series", "sample", "svol" or "bvol" (the browser listener's request_dRead). False
    /// for any other field or a value it can't take.
    /// </summary>
    public bool SetSeriesSample (string field, string value)
    {
      // The listener calls from its own thread. Invoke blocks that thread until the UI thread has
      // run this method, then returns the result.
      if (InvokeRequired)
        return (bool)Invoke(new Func<string, string, bool>(SetSeriesSample), field, value);

      // Empty or whitespace values are refused before any field is touched.
      if (value == null || value.Trim().Length == 0)
        return false;

      switch (field)
      {
        case "series":
          text_series.Text = value;
          return true;
        case "sample":
          text_sample.Text = value;
          return true;
        case "svol":
          return SetVolume(text_svol, value);
        case "bvol":
          return SetVolume(text_bvol, value);
        default:
          return false;
      }
    }

    void ReadSample (object sender, EventArgs e)
    {
      if (text_series.Text.Trim().Length == 0 || text_sample.Text.Trim().Length == 0) {
        ShowMessage("Series and sample names cannot be empty!");
        return;
      }

      // Parses the text already in the boxes. This rejects non-numbers and also pushes the current
      // volumes into a CCFv1 device before the read starts, including values the user typed by
      // hand.
      if (!SetVolume(text_svol, text_svol.Text) || !SetVolume(text_bvol, text_bvol.Text)) {
        ShowMessage("Sample and buffer volumes must be numbers (in µL).");
        return;
      }

      // Clears any earlier validation message.
      ShowMessage("");
      device.DeviceSwapper_Read();
    }

    void DeviceStateChanged (object sender, Dep_Device.DeviceUpdateEventArg e)
    {
      short state = e.NewDeviceProperty;
      // Raised off the UI thread. BeginInvoke queues the update without blocking the caller.
      BeginInvoke(new Action(() => ShowDeviceState(state)));
    }

    void DeviceSampleChanged (object sender, Dep_Device.DeviceUpdateEventArg e)
    {
      short count = e.NewDeviceProperty;
      // The count also arrives off the UI thread and is queued the same way.
      BeginInvoke(new Action(() => ShowProgress(count)));
    }

    void ShowDeviceState (short state)
    {
      if (state == -1)
      {
        // Disconnected: the window really closes
        simply_hide = false;
        Close();
        return;
      }

      // A state with no text falls back to the text for state 0. The button can only be pressed in
      // states 1 and 3.
      button_read.Text = Dep_Device.device_state_text.ContainsKey(state) ? Dep_Device.device_state_text[state] : Dep_Device.device_state_text[0];
      button_read.Enabled = state == 1 || state == 3;

      // Entering state 2 marks a reading in progress and clears the old result. The next change to
      // state 1 ends it, so FinishReading runs once per reading even if state 1 is reported more
      // than once.
      if (state == 2)
      {
        reading_active = true;
        label_results.Text = "";
      }
      else if (state == 1 && reading_active)
      {
        reading_active = false;
        FinishReading();
      }
    }

    void ShowProgress (short count)
    {
      // Guards the division below when the device reports no point count.
      if (device.sample_points <= 0)
        return;

      // Multiplying before dividing keeps integer precision: 7 of 20 points gives 700 / 20 = 35.
      // Min holds counts above sample_points at 100, the bar's Maximum.
      int percent = Math.Min(100, count * 100 / device.sample_points);
      progress_read.Value = percent;
      // The browser receives the same percentage as the bar.
      Dep_Browser_Listener.SendReadProgress(percent);
    }

    // Shows the reading and saves it under the series and sample; a failed one is only shown
    async void FinishReading ()
    {
      // Works on a copy of output_buffer, so later writes by the device don't change the values
      // used below.
      Dictionary<string, string> results = new Dictionary<string, string>(device.output_buffer);
      // No Reading key means there is nothing to show or store.
      if (!results.ContainsKey("Reading"))
        return;

      label_results.Text = "Reading: " + results["Reading"] + "\nStandard deviation: " + results["Standard Deviation"] + "\nConditions: " + results["exp_conditions"];

      if (results["Reading"] == "Failed to complete")
      {
        ShowMessage("The reading failed to complete, please read the sample again.");
        // Reports -1 in place of a percentage.
        Dep_Browser_Listener.SendReadProgress(-1);
        return;
      }

      Dictionary<string, string> sample_info = new Dictionary<string, string>() {
        { "series", text_series.Text.Trim() },
        { "sample", text_sample.Text.Trim() },
      };
      // Awaited from the UI thread, so the message and the list reload after it also run on the UI
      // thread.
      bool stored = await Dep_Config.UpdateSampleEntry(device, sample_info);
      ShowMessage(stored ? "" : "The reading could not be saved.");

      // The browser gets 100 and the results as JSON whether or not storing succeeded.
      Dep_Browser_Listener.SendReadProgress(100, JsonConvert.SerializeObject(results));
      // Reloads the list so that a series created by this reading appears.
      LoadSeries();
    }
  }
}
