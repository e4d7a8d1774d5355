using System;
using System.Collections.Generic;
using System.Linq;

namespace BraraTra
{
  /// <summary>
  /// "View all samples": every active series of the user with its device's name, and each
  /// device's "All samples". Choosing one opens its samples and closes this list.
  /// </summary>
  public class form_series_selector : System.Windows.Forms.Form
  {
    /// <summary>
    /// Rows hold three sub-items, matching the three columns, and each row's Tag is a two-element
    /// array of series name and device id.
    /// </summary>
    System.Windows.Forms.ListView list_series;

    public form_series_selector ()
    {
      Icon = new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BraraTra.Resources.Embedded.zenrimex.ico"));
      Text = "All samples";
      BackColor = System.Drawing.SystemColors.Window;
      StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      ClientSize = new System.Drawing.Size(560, 360);

      System.Windows.Forms.Label label_header = new System.Windows.Forms.Label(); {
        label_header.Location = new System.Drawing.Point(10, 10);
        label_header.AutoSize = true;
        label_header.Font = new System.Drawing.Font("Calibri Light", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_header.Text = "Choose a series";
      }

      list_series = new System.Windows.Forms.ListView(); {
        list_series.Location = new System.Drawing.Point(10, 45);
        list_series.Size = new System.Drawing.Size(540, 305);
        list_series.View = System.Windows.Forms.View.Details;
        list_series.FullRowSelect = true;
        list_series.MultiSelect = false;
        list_series.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        list_series.Columns.Add("Series", 220);
        list_series.Columns.Add("Device", 180);
        list_series.Columns.Add("Last reading", 130);
        list_series.Name = "list_series";
        list_series.Activation = System.Windows.Forms.ItemActivation.OneClick;
        list_series.ItemActivate += new System.EventHandler(OpenSeries);
      }

      Controls.Add(label_header);
      Controls.Add(list_series);

      // This runs last because AddEntry fills list_series, which must already exist with its
      // columns.
      LoadSeries();
    }

    void LoadSeries ()
    {
      List<string> devices = new List<string>();

      // Each bundle is "recordTime!deviceID!seriesName", newest first
      foreach (string bundle in Dep_Config.RetrieveSeriesList(null, true))
      {
        string[] parts = bundle.Split('!');
        // Every field from index 2 on is rejoined, so a series name that contains '!' stays whole.
        // For example, "t!d!a!b" gives "a!b". A bundle with no '!' makes parts[1] throw.
        string series_name = string.Join("!", parts.Skip(2));
        AddEntry(series_name, parts[1], parts[0]);

        // devices keeps first-seen order without duplicates, so each device gets one "All samples"
        // row, listed after all series rows.
        if (!devices.Contains(parts[1]))
          devices.Add(parts[1]);
      }

      foreach (string device_id in devices)
        AddEntry("All samples", device_id, "");
    }

    void AddEntry (string series_name, string device_id, string record_time)
    {
      System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem(new string[] { series_name, Dep_Config.RetrieveDeviceConfig(device_id), record_time });
      // OpenSeries reads the name from Tag[0] and the id from Tag[1], not from the visible column
      // text.
      item.Tag = new string[] { series_name, device_id };
      list_series.Items.Add(item);
    }

    void OpenSeries (object sender, EventArgs e)
    {
      if (list_series.SelectedItems.Count == 0)
        return;

      string[] entry = (string[])list_series.SelectedItems[0].Tag;
      Dep_Device dev = new Dep_Device();
      dev.device_id = entry[1];
      dev.device_name = Dep_Config.RetrieveDeviceConfig(entry[1]);

      form_sample_data form_samples = new form_sample_data(entry[0], dev);
      form_samples.Show();
      Program.active_sample_data_forms.Add(form_samples);

      // The sample form was shown without an owner, so closing this list leaves it open.
      Close();
    }
  }
}
