/*
 * Lists the rows that Dep_Config.RetrieveSampleData returns for one device and series in a details
 * ListView. The returned dictionaries are kept in the same order as the rows, so a selected index
 * leads straight back to its data. Selecting a row fills the edit fields. Each sample button
 * builds a small change dictionary and passes it with the row's identity to
 * Dep_Config.UpdateSampleEntry, while the series buttons go through UpdateSeriesEntry. Every save
 * attempt is followed by a fresh fetch, which also empties the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace BraraTra
{
  /// <summary>
  /// The samples of one series on one device ("All samples" shows every series of the device).
  /// A chosen sample can be renamed, have an editable condition or its misc changed, or be
  /// deleted; the series can be renamed or deleted. The list reloads after each change.
  /// </summary>
  public class form_sample_data : System.Windows.Forms.Form
  {
    /// <summary>
    /// Must match the first entry form_device adds to its series list. It turns on the extra Series
    /// column and an empty series filter.
    /// </summary>
    private const string all_samples = "All samples";
    // Condition keys ending with this are the ones a user may change
    private const string editable_suffix = "_canEdit";

    /// <summary>
    /// Replaced when a rename succeeds, so later reloads and series actions use the new name.
    /// </summary>
    private string series_name;
    private Dep_Device device;
    /// <summary>
    /// Same order as the rows of list_samples; SelectedSample indexes it by the selected row.
    /// </summary>
    private List<Dictionary<string, string>> samples = new List<Dictionary<string, string>>();

    System.Windows.Forms.Label label_header;
    System.Windows.Forms.Label label_message;
    System.Windows.Forms.ListView list_samples;
    System.Windows.Forms.TextBox text_sample_name;
    System.Windows.Forms.ComboBox combo_condition;
    System.Windows.Forms.TextBox text_condition;
    System.Windows.Forms.TextBox text_misc;
    System.Windows.Forms.TextBox text_series_name;

    public form_sample_data (string series_name, Dep_Device device)
    {
      this.series_name = series_name;
      this.device = device;

      Icon = new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BraraTra.Resources.Embedded.zenrimex.ico"));
      BackColor = System.Drawing.SystemColors.Window;
      StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      ClientSize = new System.Drawing.Size(840, 470);
      System.Drawing.Font control_font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

      label_header = new System.Windows.Forms.Label(); {
        label_header.Location = new System.Drawing.Point(10, 10);
        label_header.Size = new System.Drawing.Size(800, 26);
        label_header.Font = new System.Drawing.Font("Calibri Light", 14, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_header.AutoEllipsis = true;
      }

      list_samples = new System.Windows.Forms.ListView(); {
        list_samples.Location = new System.Drawing.Point(10, 42);
        list_samples.Size = new System.Drawing.Size(800, 250);
        list_samples.View = System.Windows.Forms.View.Details;
        list_samples.FullRowSelect = true;
        list_samples.MultiSelect = false;
        list_samples.HideSelection = false;
        list_samples.Font = control_font;
        // The Series column only exists in the all-samples view, and ReloadSamples adds its cell
        // under the same condition so the cells stay aligned with the columns.
        if (series_name == all_samples)
          list_samples.Columns.Add("Series", 110);
        list_samples.Columns.Add("Time", 150);
        list_samples.Columns.Add("Sample", 110);
        list_samples.Columns.Add("Reading", 80);
        list_samples.Columns.Add("Standard Deviation", 120);
        list_samples.Columns.Add("Conditions", 240);
        list_samples.Columns.Add("Misc", 110);
        list_samples.Name = "list_samples";
        list_samples.SelectedIndexChanged += new System.EventHandler(SampleSelected);
      }

      Controls.Add(label_header);
      Controls.Add(list_samples);

      // Sample edits, one row each: a field and the button that stores it
      text_sample_name = AddEditRow("Sample name", 300, "Rename sample", RenameSample);
      combo_condition = new System.Windows.Forms.ComboBox(); {
        combo_condition.Location = new System.Drawing.Point(130, 330);
        combo_condition.Size = new System.Drawing.Size(190, 24);
        combo_condition.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        combo_condition.Font = control_font;
        combo_condition.Name = "combo_condition";
        combo_condition.SelectedIndexChanged += new System.EventHandler(ConditionSelected);
      }
      Controls.Add(combo_condition);
      text_condition = AddEditRow("Condition", 330, "Change condition", ChangeCondition);
      // AddEditRow put this box at x 130. It is moved right of the combo box, which spans x 130 to
      // 320.
      text_condition.Location = new System.Drawing.Point(330, 330);
      text_condition.Width = 200;
      text_misc = AddEditRow("Misc", 360, "Change misc", ChangeMisc);
      text_series_name = AddEditRow("Series name", 390, "Rename series", RenameSeries);
      text_series_name.Text = series_name == all_samples ? "" : series_name;
      // "All samples" is not a series that can be renamed
      text_series_name.Enabled = series_name != all_samples;
      // Finds the button by the name AddButton derives from its text ("Rename series" becomes
      // button_rename_series). Changing that text makes the lookup find nothing, and indexing [0]
      // then throws.
      Controls.Find("button_rename_series", false)[0].Enabled = series_name != all_samples;

      AddButton("Delete sample", new System.Drawing.Point(690, 300), DeleteSample);
      AddButton("Delete series", new System.Drawing.Point(690, 390), DeleteSeries);

      label_message = new System.Windows.Forms.Label(); {
        label_message.Location = new System.Drawing.Point(10, 430);
        label_message.Size = new System.Drawing.Size(800, 30);
        label_message.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_message.ForeColor = System.Drawing.Color.FromArgb(170, 0, 0);
        label_message.Name = "label_message";
      }
      Controls.Add(label_message);

      FormClosed += (sender, e) => { Program.active_sample_data_forms.Remove(this); };

      // The first fetch also sets the header and the window title.
      ReloadSamples();
    }

    System.Windows.Forms.TextBox AddEditRow (string caption, int top, string button_text, EventHandler handler)
    {
      System.Windows.Forms.Label label_caption = new System.Windows.Forms.Label(); {
        label_caption.Location = new System.Drawing.Point(10, top + 3);
        label_caption.Size = new System.Drawing.Size(115, 20);
        label_caption.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_caption.Text = caption;
      }

      System.Windows.Forms.TextBox text_value = new System.Windows.Forms.TextBox(); {
        text_value.Location = new System.Drawing.Point(130, top);
        text_value.Width = 400;
        text_value.Font = new System.Drawing.Font("Calibri Light", 10, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        // The name comes from the caption; for example, "Sample name" gives text_sample_name.
        text_value.Name = "text_" + caption.ToLower().Replace(" ", "_");
      }

      Controls.Add(label_caption);
      Controls.Add(text_value);
      // The action button goes on the same row, right of the box at x 540.
      AddButton(button_text, new System.Drawing.Point(540, top), handler);

      return text_value;
    }

    void AddButton (string button_text, System.Drawing.Point location, EventHandler handler)
    {
      System.Windows.Forms.Button button = new System.Windows.Forms.Button(); {
        button.Location = location;
        button.Size = new System.Drawing.Size(140, 26);
        button.Text = button_text;
        // The name comes from the button text. The constructor's lookup by name relies on this.
        button.Name = "button_" + button_text.ToLower().Replace(" ", "_");
        button.Click += handler;
      }
      Controls.Add(button);
    }

    void ReloadSamples ()
    {
      label_header.Text = series_name + " (" + device.device_name + ")";
      Text = label_header.Text;

      // An empty series name asks for every series of the device.
      samples = Dep_Config.RetrieveSampleData(device.device_id, series_name == all_samples ? "" : series_name);

      list_samples.Items.Clear();
      foreach (Dictionary<string, string> sample in samples)
      {
        List<string> cells = new List<string>();
        // Cells are added in the same order as the columns added in the constructor.
        if (series_name == all_samples)
          cells.Add(sample["Series"]);
        cells.Add(sample["Time"]);
        cells.Add(sample["Sample"]);
        cells.Add(sample["Reading"]);
        cells.Add(sample["Standard Deviation"]);
        cells.Add(FormatConditions(sample["exp_conditions"]));
        cells.Add(sample["exp_misc"]);
        list_samples.Items.Add(new System.Windows.Forms.ListViewItem(cells.ToArray()));
      }

      // Called directly so the edit fields are emptied to match the cleared list.
      SampleSelected(null, null);
    }

    // "Sample Volume (in μL) _canEdit": "3" is shown as Sample Volume (in μL): 3
    static string FormatConditions (string conditions)
    {
      Dictionary<string, string> parsed = ParseConditions(conditions);
      // Text that doesn't parse as a JSON object of strings is shown as stored.
      if (parsed == null)
        return conditions;

      return string.Join(", ", parsed.Select(c => c.Key.Replace(editable_suffix, "").Trim() + ": " + c.Value));
    }

    static Dictionary<string, string> ParseConditions (string conditions)
    {
      try
      {
        // Returns null on any parse failure, and callers treat null as a row with no conditions.
        return JsonConvert.DeserializeObject<Dictionary<string, string>>(conditions);
      }
      catch (Exception)
      {
        return null;
      }
    }

    Dictionary<string, string> SelectedSample ()
    {
      if (list_samples.SelectedIndices.Count == 0)
        return null;

      // With MultiSelect off there is at most one selected index.
      return samples[list_samples.SelectedIndices[0]];
    }

    void SampleSelected (object sender, EventArgs e)
    {
      Dictionary<string, string> sample = SelectedSample();

      combo_condition.Items.Clear();
      text_condition.Text = "";
      // With no row selected, the name and misc boxes are emptied.
      text_sample_name.Text = sample != null ? sample["Sample"] : "";
      text_misc.Text = sample != null ? sample["exp_misc"] : "";

      Dictionary<string, string> conditions = sample != null ? ParseConditions(sample["exp_conditions"]) : null;
      if (conditions == null)
        return;

      // Only keys ending in the suffix are offered, with the suffix kept, so the chosen item is
      // the exact key to update later.
      foreach (string key in conditions.Keys.Where(k => k.EndsWith(editable_suffix)))
        combo_condition.Items.Add(key);

      // Selecting the first item raises ConditionSelected, which fills text_condition with that
      // condition's value.
      if (combo_condition.Items.Count > 0)
        combo_condition.SelectedIndex = 0;
    }

    void ConditionSelected (object sender, EventArgs e)
    {
      Dictionary<string, string> sample = SelectedSample();
      // Parses the stored JSON again each time instead of keeping a parsed copy.
      Dictionary<string, string> conditions = sample != null ? ParseConditions(sample["exp_conditions"]) : null;

      if (conditions != null && combo_condition.SelectedItem != null)
        text_condition.Text = conditions[combo_condition.SelectedItem.ToString()];
    }

    void ShowMessage (string msg)
    {
      label_message.Text = msg;
    }

    // The row's names and its HiddenID, which UpdateSampleEntry matches as verify
    Dictionary<string, string> SampleInfo (Dictionary<string, string> sample)
    {
      return new Dictionary<string, string>() {
        { "series", sample["Series"] },
        { "sample", sample["Sample"] },
        { "verify", sample["HiddenID"] },
      };
    }

    async void EditSample (Dictionary<string, string> sample_edit)
    {
      Dictionary<string, string> sample = SelectedSample();
      if (sample == null) {
        ShowMessage("Choose a sample first.");
        return;
      }

      // The change dictionary goes in as the third argument; this window sends the keys
      // sampleName, exp_conditions and exp_misc.
      bool stored = await Dep_Config.UpdateSampleEntry(device, SampleInfo(sample), sample_edit);
      // Reloads even when saving failed, so the list shows what Dep_Config holds. The selection is
      // lost either way.
      ReloadSamples();
      ShowMessage(stored ? "" : "The change could not be saved.");
    }

    void RenameSample (object sender, EventArgs e)
    {
      string new_name = text_sample_name.Text.Trim();
      if (new_name.Length == 0) {
        ShowMessage("Sample name cannot be empty!");
        return;
      }

      EditSample(new Dictionary<string, string>() { { "sampleName", new_name } });
    }

    void ChangeCondition (object sender, EventArgs e)
    {
      Dictionary<string, string> sample = SelectedSample();
      Dictionary<string, string> conditions = sample != null ? ParseConditions(sample["exp_conditions"]) : null;
      if (conditions == null || combo_condition.SelectedItem == null) {
        ShowMessage("Choose a sample with an editable condition first.");
        return;
      }

      // Replaces only the chosen key and sends the whole dictionary back, so the other conditions
      // keep their values. This value is trimmed, while the misc text below is not.
      conditions[combo_condition.SelectedItem.ToString()] = text_condition.Text.Trim();
      EditSample(new Dictionary<string, string>() { { "exp_conditions", JsonConvert.SerializeObject(conditions) } });
    }

    void ChangeMisc (object sender, EventArgs e)
    {
      // An empty misc is passed on as it is, unlike the name fields, which refuse empty text.
      EditSample(new Dictionary<string, string>() { { "exp_misc", text_misc.Text } });
    }

    async void DeleteSample (object sender, EventArgs e)
    {
      Dictionary<string, string> sample = SelectedSample();
      if (sample == null) {
        ShowMessage("Choose a sample first.");
        return;
      }

      // The row is identified the same way as for edits, but no change dictionary is passed.
      bool stored = await Dep_Config.UpdateSampleEntry(device, SampleInfo(sample), null, true);
      ReloadSamples();
      ShowMessage(stored ? "" : "The sample could not be deleted.");
    }

    async void RenameSeries (object sender, EventArgs e)
    {
      string new_name = text_series_name.Text.Trim();
      if (new_name.Length == 0) {
        ShowMessage("Series name cannot be empty!");
        return;
      }

      bool stored = await Dep_Config.UpdateSeriesEntry(device, series_name, 4, new_name);
      // series_name only changes once the store reports success, so a failed rename reloads the
      // old series.
      if (stored)
        series_name = new_name;
      ReloadSamples();
      ShowMessage(stored ? "" : "The series could not be renamed.");
    }

    async void DeleteSeries (object sender, EventArgs e)
    {
      bool stored = await Dep_Config.UpdateSeriesEntry(device, series_name, 5);
      // The window stays on series_name after the call, and the reload shows whatever remains
      // under that name.
      ReloadSamples();
      ShowMessage(stored ? "" : "The series could not be deleted.");
    }
  }
}
