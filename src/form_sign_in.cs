/*
 * A two-step sign-in window built on WinForms: an email step checked by a fetch-user call, then a
 * password step sent encrypted to an authenticate-user call, and on success the returned tokens
 * are stored in Dep_Config and a sync progress screen runs until the form closes itself. The two
 * steps sit on two panels placed side by side. validation_state (0 for email, 1 for password)
 * decides which panel's text box and button Enter and clicks act on. SwitchPanel flips that state
 * and starts a timer whose SliderTick moves both panels until the active one rests at left_edge.
 * Controls built in code are found again by their Name through Controls.Find, so those names and
 * the lookups must match.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

namespace BraraTra
{
  /// <summary>
  /// Everything runs on the UI thread. The async handlers resume there after each server call,
  /// which is what lets them touch controls and shared fields directly.
  /// </summary>
  public class form_sign_in : System.Windows.Forms.Form
  {
    /// <summary>
    /// Placeholder shown in the email box. InitializeInputBox clears it on the first click, and
    /// ValidateAccount treats it like an empty entry.
    /// </summary>
    private const string default_text_email = "name@example.com"; 
    /// <summary>
    /// Holds the email label, box, arrow, offline option and its own submit button. SliderTick
    /// moves it together with panel_pass.
    /// </summary>
    System.Windows.Forms.Panel panel_account;
    System.Windows.Forms.Panel panel_pass;

    /// <summary>
    /// Trimmed email that passed the fetch-user call. It is shown in the header during step two and
    /// sent as "u" with the password.
    /// </summary>
    private string acc_user = "";
    /// <summary>
    /// 0 means the email step is active and 1 means the password step. Only SwitchPanel changes it,
    /// before the slide starts, so SliderTick reads the new value to pick a direction.
    /// </summary>
    private int validation_state = 0;
    /// <summary>
    /// Set while a lookup of either step waits for the server, so a second Enter or click on the
    /// button meanwhile sends nothing and can't switch the panel twice.
    /// </summary>
    private bool validation_busy = false;
    /// <summary>
    /// X position at which the active panel comes to rest. SliderTick snaps to it at the end of
    /// each slide.
    /// </summary>
    private const int left_edge = 113;

    /// <summary>
    /// Designer container that Dispose frees. Nothing in InitializeComponent adds to it.
    /// </summary>
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label_header_left;
    private System.Windows.Forms.PictureBox pb_logo;
    private System.Windows.Forms.LinkLabel linklabel_create_account;
    private System.Windows.Forms.Label label_error;
    private System.Windows.Forms.PictureBox pb_left_border;
    private System.Windows.Forms.PictureBox pb_right_border;
    private System.Windows.Forms.Label label_create_account_suggest;

    public form_sign_in ()
    {
      Icon = new System.Drawing.Icon(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BraraTra.Resources.Embedded.zenrimex.ico"));
      // InitializeComponent runs first, so its two border picture boxes come earlier in Controls
      // than the panels added later. WinForms draws earlier children on top, so these boxes hide
      // whatever part of a panel has slid past x 96 on the left or x 486 on the right.
      InitializeComponent();
      InitializeComponentCustom();
    }

    // Draws all controls together
    void InitializeComponentCustom() {
      // Email step, placed at the resting position from the start.
      panel_account = new System.Windows.Forms.Panel(); {
        panel_account.Location = new System.Drawing.Point(left_edge, 140);
        panel_account.Size = new System.Drawing.Size(370, 130);
        panel_account.Name = "panel_account";

        System.Windows.Forms.Label label_email_login = new System.Windows.Forms.Label(); {
          label_email_login.Location = new System.Drawing.Point(-3, 0);
          label_email_login.Text="Email";
          label_email_login.ForeColor = System.Drawing.Color.FromArgb(111, 111, 111);
          label_email_login.Font=new System.Drawing.Font("Calibri Light", 13, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        }

        // Opens a mailto link through the shell's default handler.
        System.Windows.Forms.LinkLabel label_forgot_email = new System.Windows.Forms.LinkLabel(); 
        {
          label_forgot_email.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
          label_forgot_email.Location = new System.Drawing.Point(0, 0);
          label_forgot_email.Width= 365;
          label_forgot_email.TextAlign = System.Drawing.ContentAlignment.TopRight;
          label_forgot_email.Text="Forgot email?";
          label_forgot_email.Font=new System.Drawing.Font("Calibri", 13, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
          label_forgot_email.ForeColor = System.Drawing.Color.Blue;
          label_forgot_email.Click += (sender, e) => {
            System.Diagnostics.Process.Start("mailto:devices@vendor.example");
          };
        }

        // Declared outside the wrapper block because it is added to the wrapper and then again to
        // panel_account. A control has one parent, so the later Add moves it, and (328, 31) ends
        // up relative to panel_account.
        System.Windows.Forms.Label adv_account_email;

        System.Windows.Forms.Panel pb_user_input_wrapper = new System.Windows.Forms.Panel(); 
        {
          // Account wrapper for border + edge shadow
          pb_user_input_wrapper.Location = new System.Drawing.Point(0, 30);
          pb_user_input_wrapper.Size = new System.Drawing.Size(360, 34);

          // Box around the textarea
          System.Windows.Forms.PictureBox user_input_border = new System.Windows.Forms.PictureBox(); { 
            // Same size as the wrapper, so the drawn frame outlines the whole input area.
            user_input_border.Size = pb_user_input_wrapper.Size;

            // create new bitmap for the giant border rectangle
            System.Drawing.Bitmap userinput_bmp = new System.Drawing.Bitmap(user_input_border.Width, user_input_border.Height);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(userinput_bmp))
            {
              // Width minus 1 and height minus 1 keep the right and bottom edges inside the
              // bitmap, since DrawRectangle covers x through x + width. For the 360 by 34 wrapper,
              // the frame spans pixels 0 to 359 and 0 to 33.
              g.DrawRectangle ( new System.Drawing.Pen(System.Drawing.Brushes.Black), 0, 0, userinput_bmp.Width - 1, userinput_bmp.Height - 1 );
            }
            user_input_border.Image = userinput_bmp;
            // ToggleUserWrapperFocus finds this box by this name to repaint it.
            user_input_border.Name = "pb_user_wrapper_border";
          }
          
          // Email input
          System.Windows.Forms.TextBox user_input_email = new System.Windows.Forms.TextBox(); {
            user_input_email.Text = default_text_email;
            // Light grey marks the placeholder. InitializeInputBox switches the text to black once
            // it clears it.
            user_input_email.ForeColor = System.Drawing.Color.FromArgb(191, 191, 191);
            user_input_email.Font=new System.Drawing.Font("Calibri Light", 16, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            user_input_email.Location = new System.Drawing.Point (3, 3); 
            user_input_email.Width = 320;
            user_input_email.BorderStyle = System.Windows.Forms.BorderStyle.None;
            // UserSubmit and SliderTick find the box by this name.
            user_input_email.Name = "value_username";

            user_input_email.Click += new System.EventHandler(InitializeInputBox);
            user_input_email.KeyDown += new System.Windows.Forms.KeyEventHandler (TextBoxAutoSubmit);
            // Both events go to one handler, which reads Focused to choose a blue frame or a black
            // one.
            user_input_email.GotFocus += new System.EventHandler(ToggleUserWrapperFocus);
            user_input_email.LostFocus += new System.EventHandler(ToggleUserWrapperFocus);
          }

          // Arrow for account options
          adv_account_email = new System.Windows.Forms.Label(); 
          {
            adv_account_email.Text = "▼";
            adv_account_email.ForeColor = System.Drawing.Color.FromArgb(191, 191, 191);
            adv_account_email.Font=new System.Drawing.Font("Calibri", 14f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            adv_account_email.Location = new System.Drawing.Point(328, 31);
            adv_account_email.Cursor = System.Windows.Forms.Cursors.Hand;
            adv_account_email.Padding = new System.Windows.Forms.Padding(3, 4, 0, 4);
            adv_account_email.AutoSize = true;
            adv_account_email.BackColor = System.Drawing.Color.White;

            adv_account_email.Click += new System.EventHandler(ToggleAccountOptions);
          }

          // The arrow is added before the box and the border, so the text box sits above the
          // border it is drawn inside.
          pb_user_input_wrapper.Controls.Add(adv_account_email);
          pb_user_input_wrapper.Controls.Add(user_input_email);
          pb_user_input_wrapper.Controls.Add(user_input_border);
        }

        System.Windows.Forms.Label label_option_local = new System.Windows.Forms.Label();
        {
          label_option_local.Text = "Offline mode";
          label_option_local.ForeColor = System.Drawing.Color.FromArgb(51, 51, 51);
          label_option_local.Font=new System.Drawing.Font("Calibri", 13f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
          // 60 + 3 places the option just below the wrapper, which ends at y 64, and over the area
          // of the submit button at y 80.
          label_option_local.Location = new System.Drawing.Point(248, 60 + 3);
          label_option_local.Cursor = System.Windows.Forms.Cursors.Hand;
          label_option_local.Padding = new System.Windows.Forms.Padding(3, 4, 2, 5);
          label_option_local.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
          label_option_local.AutoSize = true;
          label_option_local.BackColor = System.Drawing.Color.White;
          label_option_local.Name = "adv_option_local";
          // Hidden until the arrow is clicked. ToggleAccountOptions flips its visibility.
          label_option_local.Visible = false;
          
          // Leaving the option after it was shown calls the same toggle, which hides it again and
          // resets its hover colour.
          label_option_local.MouseLeave += new System.EventHandler(ToggleAccountOptions);
          label_option_local.MouseEnter += new System.EventHandler(HoverOption);
          label_option_local.MouseClick += new System.Windows.Forms.MouseEventHandler(UseLocalAccount);
        }

        System.Windows.Forms.PictureBox submit_account_button = new System.Windows.Forms.PictureBox(); {
          // With AutoSize, the box takes the size of the image DrawCustomButton assigns, 360 by
          // 45.
          submit_account_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
          submit_account_button.Size = new System.Drawing.Size(360, 40);
          submit_account_button.Location = new System.Drawing.Point (0, 80);
          submit_account_button.Cursor = System.Windows.Forms.Cursors.Hand;

          // DrawCustomButton looks up this name when validation_state is 0.
          submit_account_button.Name = "submit_account";

          submit_account_button.Click += new System.EventHandler(UserSubmit);
        }

        panel_account.Controls.Add(label_email_login);
        // The option and the arrow are added before the wrapper and the button, so they stay drawn
        // above the controls they overlap.
        panel_account.Controls.Add(label_option_local);
        panel_account.Controls.Add(adv_account_email);
        panel_account.Controls.Add(label_forgot_email);
        panel_account.Controls.Add(pb_user_input_wrapper);
        panel_account.Controls.Add(submit_account_button);
      }

      this.Controls.Add (panel_account);

      panel_pass = new System.Windows.Forms.Panel(); {
        // left_edge + 387 = 500 is past the right border at 486, so the password panel starts
        // hidden.
        panel_pass.Location = new System.Drawing.Point(left_edge + 387, 140);
        // 360 wide against 370 for panel_account. Both panels move by the same steps, so only
        // their Left positions matter to the slide.
        panel_pass.Size = new System.Drawing.Size(360, 130);

        System.Windows.Forms.Label label_pass_password = new System.Windows.Forms.Label(); {
          label_pass_password.Location = new System.Drawing.Point(-3, 0);
          label_pass_password.Text="Password";
          label_pass_password.ForeColor = System.Drawing.Color.FromArgb(111, 111, 111);
          label_pass_password.Font=new System.Drawing.Font("Calibri Light", 13, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        }

        System.Windows.Forms.LinkLabel label_forgot_pass = new System.Windows.Forms.LinkLabel(); 
        {
          label_forgot_pass.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
          label_forgot_pass.Location = new System.Drawing.Point(0, 0);
          label_forgot_pass.Width= 365;
          label_forgot_pass.TextAlign = System.Drawing.ContentAlignment.TopRight;
          label_forgot_pass.Text="Forgot password?";
          label_forgot_pass.Font=new System.Drawing.Font("Calibri", 13, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
          label_forgot_pass.ForeColor = System.Drawing.Color.Blue;
          label_forgot_pass.Click += (sender, e) => {
            System.Diagnostics.Process.Start("https://devices.vendor.example/u/forgot-password");
          };
        }
        
        System.Windows.Forms.TextBox pass_input_password = new System.Windows.Forms.TextBox(); {
          // The password box starts empty, with no placeholder. InitializeInputBox does nothing
          // here while validation_state is 1.
          pass_input_password.Text = "";
          pass_input_password.ForeColor = System.Drawing.Color.FromArgb(34, 34, 34);
          pass_input_password.Font=new System.Drawing.Font("Calibri Light", 16, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
          pass_input_password.Location = new System.Drawing.Point (0, 30); 
          pass_input_password.Width = 360;
          pass_input_password.Name = "value_password";
          // Shows the system mask character instead of the typed text.
          pass_input_password.UseSystemPasswordChar = true;
          
          pass_input_password.Click += new System.EventHandler(InitializeInputBox);
          pass_input_password.KeyDown += new System.Windows.Forms.KeyEventHandler (TextBoxAutoSubmit);
        }

        System.Windows.Forms.PictureBox submit_password_button = new System.Windows.Forms.PictureBox(); {
          submit_password_button.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
          submit_password_button.Size = new System.Drawing.Size(360, 40);
          submit_password_button.Location = new System.Drawing.Point (0, 80);
          submit_password_button.Cursor = System.Windows.Forms.Cursors.Hand;
          // DrawCustomButton looks up this name when validation_state is 1.
          submit_password_button.Name = "submit_password";
          submit_password_button.Click += new System.EventHandler(UserSubmit);
        }

        panel_pass.Controls.Add(label_pass_password);
        panel_pass.Controls.Add(label_forgot_pass);
        panel_pass.Controls.Add(pass_input_password);
        panel_pass.Controls.Add(submit_password_button);
      }

      this.Controls.Add (panel_pass);

      // With validation_state still 0, only the account button gets its image here. The password
      // button gets its first image when SwitchPanel calls DrawCustomButton after setting the
      // state to 1.
      DrawCustomButton ("Next");
    }

    // Other form handlers
    void InitializeInputBox(object sender, EventArgs e) {
      // Only the email step has a placeholder to clear. Clicks while validation_state is 1 change
      // nothing.
      if (validation_state == 0) {
        System.Windows.Forms.TextBox box_email = (System.Windows.Forms.TextBox)sender;
        // The text is cleared only while it still equals the placeholder, so a typed email
        // survives later clicks.
        if (box_email.Text == default_text_email) {
          box_email.Text = "";
          box_email.ForeColor = System.Drawing.Color.Black;
        }
        box_email.TabStop = true;
      }
    }

    void TextBoxAutoSubmit (object sender, System.Windows.Forms.KeyEventArgs e) {
      if (e.KeyCode == System.Windows.Forms.Keys.Return) {
        // Stops the Enter key from reaching the box as an ordinary keypress once it is handled
        // here as a submit.
        e.SuppressKeyPress = true;
        e.Handled = true;
        System.Windows.Forms.TextBox txtBox = (System.Windows.Forms.TextBox) sender;
        // The step is chosen by validation_state, not by which box raised the event, so the same
        // handler serves both boxes.
        if (validation_state == 0) {
          ValidateAccount (txtBox.Text);
        }
        else if (validation_state == 1) {
          ValidatePassword (txtBox.Text);
        }
      } 
    }

    void ToggleUserWrapperFocus (object sender, EventArgs e) {
      // The sender is the email box, whose parent is the wrapper. The search runs through all of
      // the wrapper's descendants for the border box.
      System.Windows.Forms.Control[] SearchResults = ((System.Windows.Forms.Control)sender).Parent.Controls.Find("pb_user_wrapper_border", true);
      if (SearchResults.Count() > 0)
      {
        System.Windows.Forms.PictureBox pb_border = (System.Windows.Forms.PictureBox)SearchResults[0];
        System.Drawing.Bitmap userinput_bmp = new System.Drawing.Bitmap(pb_border.Width, pb_border.Height);
        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(userinput_bmp))
        {
          // The blue pen marks focus and the black pen draws the resting frame. The pen is
          // disposed right after drawing.
          System.Drawing.Pen new_line_style = ((System.Windows.Forms.Control)sender).Focused ?
            new System.Drawing.Pen(System.Drawing.Color.FromArgb(0, 102, 204)) : new System.Drawing.Pen(System.Drawing.Brushes.Black);
          g.DrawRectangle ( new_line_style, 0, 0, userinput_bmp.Width - 1, userinput_bmp.Height - 1 );
          new_line_style.Dispose();
        }
        // The old bitmap is disposed only after the new one is assigned, so the box never shows an
        // image that has already been freed.
        System.Drawing.Image old_border = pb_border.Image;
        pb_border.Image = userinput_bmp;
        if (old_border != null) { old_border.Dispose(); }
      }
    }

    void ToggleAccountOptions (object sender, EventArgs e) {
      // Toggle the local account option
      System.Windows.Forms.Control[] SearchResults = ((System.Windows.Forms.Control)sender).Parent.Parent.Controls.Find("adv_option_local", true);
      if (SearchResults.Count() > 0)
      {
        SearchResults[0].Visible = ! SearchResults[0].Visible;
        // Clears any grey left by HoverOption, so the option shows white the next time it appears.
        SearchResults[0].BackColor = System.Drawing.Color.White;
      }
    }

    void HoverOption (object sender, EventArgs e) {
      ((System.Windows.Forms.Control)sender).BackColor = System.Drawing.Color.FromArgb(223, 223, 223);
    }

    void UseLocalAccount (object sender, EventArgs e) {
      // Skips both server steps. All three identity values are set to Dep_Config.local_user before
      // UserLogin runs, and the form closes without the sync screen.
      Dep_Config.clienttoken = Dep_Config.local_user;
      Dep_Config.servertoken = Dep_Config.local_user;
      Dep_Config.currentuser = Dep_Config.local_user;
      Dep_Config.sync_enabled = 4;
      Dep_Config.UserLogin();
      Close();
    }

    void UserSubmit (object sender, EventArgs e) {
      if (validation_state == 0) {
        // Uses the same lookup names as at build time. Index [0] throws if the name is not found.
        System.Windows.Forms.TextBox SearchResults = (System.Windows.Forms.TextBox)panel_account.Controls.Find("value_username", true)[0];
        ValidateAccount (SearchResults.Text);
      }
      else if (validation_state == 1) {
        System.Windows.Forms.TextBox SearchResults = (System.Windows.Forms.TextBox) panel_pass.Controls.Find("value_password", true)[0];
        ValidatePassword (SearchResults.Text);
      }
    }

    // Button handlers
    void linklabel_create_account_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
    {
      System.Diagnostics.Process.Start("https://devices.vendor.example/u/signup");
    }

    void pb_logo_Click(object sender, EventArgs e)
    {
      System.Diagnostics.Process.Start("https://www.vendor.example");
    }

    void ReturnToAccountEntry (object sender, EventArgs e)
    {
      SwitchPanel();
    }

    void DrawCustomButton (string button_text)
    {
      // 360 by 45 matches the size given to both submit buttons.
      System.Drawing.Bitmap pb_image = new System.Drawing.Bitmap(360, 45);
      using (System.Drawing.Graphics form_draw = System.Drawing.Graphics.FromImage(pb_image))
      {
        // Draw border rectangle
        System.Drawing.Pen blue_pen = new System.Drawing.Pen(new System.Drawing.SolidBrush( System.Drawing.Color.FromArgb(26, 115, 242)));
        blue_pen.Width = 2;

        // Outline curved rectangle
        System.Drawing.Rectangle outline_top_left = new System.Drawing.Rectangle(0, 0, 10, 10);
        // 10 by 10 arcs at each corner round the outline. The bottom arcs start at y 29, so the
        // outline runs from y 0 to y 39.
        System.Drawing.Rectangle outline_top_right = new System.Drawing.Rectangle(349, 0, 10, 10);
        System.Drawing.Rectangle outline_bottom_right = new System.Drawing.Rectangle(349, 0 + 29, 10, 10);
        System.Drawing.Rectangle outline_bottom_left = new System.Drawing.Rectangle(0, 29, 10, 10);
        form_draw.DrawArc(blue_pen, outline_top_left, 180f, 90f);
        form_draw.DrawArc(blue_pen, outline_top_right, 270f, 90f);
        form_draw.DrawArc(blue_pen, outline_bottom_right, 0f, 90f);
        form_draw.DrawArc(blue_pen, outline_bottom_left, 90f, 90f);
        form_draw.DrawLine(blue_pen, 3, 1, 360 - 3, 1);
        form_draw.DrawLine(blue_pen, 1, 3, 1, 45 - 9);
        form_draw.DrawLine(blue_pen, 359, 3, 359, 45 - 8);
        // The fill from (2, 2), 356 by 36, covers y 2 to 37 inside the two-pixel lines at y 1 and
        // y 39.
        form_draw.DrawLine(blue_pen, 3, 39, 360 - 3, 39);

        // Draw button background
        form_draw.FillRectangle(new System.Drawing.SolidBrush( System.Drawing.Color.FromArgb(26, 115, 242)), 2, 2, 360 - 4, 45 - 9);

        // Draw the button text
        int form_text_x = (int)Math.Round(170 - (8 * button_text.Length / 2.0), 2);
        // The x offset is an estimate of 8 px per character around a centre of 170. "Next" gives
        // 170 − 8·4/2 = 154, and "Verifying" gives 170 − 36 = 134.
        form_draw.DrawString(button_text, new System.Drawing.Font("Calibri", 16, System.Drawing.FontStyle.Bold),
        new System.Drawing.SolidBrush(System.Drawing.Color.White), new System.Drawing.Point(form_text_x, 6));
      }

      // Find the primary button and set it to the image
      if (validation_state == 0) {
        // Only the current step's button is repainted. The other panel keeps whatever image it
        // last had.
        System.Windows.Forms.Control[] SearchResults = panel_account.Controls.Find("submit_account", true);
        ((System.Windows.Forms.PictureBox)SearchResults[0]).Image = pb_image;
      }
      else if (validation_state == 1) {
        System.Windows.Forms.Control[] SearchResults = panel_pass.Controls.Find("submit_password", true);
        ((System.Windows.Forms.PictureBox)SearchResults[0]).Image = pb_image;
      }
    }

    // Efficient change between panel on same form
    // User and pass forms are side by side and a single panel slides with a timerTick
    void SwitchPanel () {

      // Validate state was account, push user panel and switch header
      if (validation_state == 0) {
        // The state flips before DrawCustomButton so that the password button receives the image,
        // and so SliderTick moves the panels left.
        validation_state = 1;
        DrawCustomButton ("Next");
        pb_logo.Visible = false;
        
        // Fixing the width at 360 lets TopCenter centre both lines of the email-plus-hint text
        // over the panel.
        label_header_left.MinimumSize = new System.Drawing.Size(360, 0);
        label_header_left.MaximumSize = new System.Drawing.Size(360, 0);
        label_header_left.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        label_header_left.Font = new System.Drawing.Font("Calibri Light", 16f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_header_left.Text=acc_user + "\nClick to use a different account";
        // This handler lets a click on the header run SwitchPanel again and return to the email
        // step.
        label_header_left.Click += new System.EventHandler (ReturnToAccountEntry);
        label_header_left.Cursor = System.Windows.Forms.Cursors.Hand;
        
      }
      // Validate state was user_id, pull user panel and switch header
      else if (validation_state == 1) {
        validation_state = 0;
        DrawCustomButton ("Next");
        pb_logo.Visible = true;

        label_header_left.MinimumSize = new System.Drawing.Size(0, 0);
        label_header_left.MaximumSize = new System.Drawing.Size(0, 0);
        label_header_left.TextAlign = System.Drawing.ContentAlignment.TopLeft;
        label_header_left.Font = new System.Drawing.Font("Calibri Light", 20.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_header_left.Text = "Sign in";
        // Removing a new delegate instance still works, because delegates compare equal by target
        // and method.
        label_header_left.Click -= new System.EventHandler (ReturnToAccountEntry);
        label_header_left.Cursor = System.Windows.Forms.Cursors.Default;
      }

      // Clear validation error states
      ShowErrorMessage ("");
      // A new 30 ms timer is created for each switch. SliderTick disables and disposes it when the
      // slide ends.
      var mvTimer = new System.Windows.Forms.Timer { Interval = 30 };
      mvTimer.Tick += new EventHandler(SliderTick);
      mvTimer.Enabled = true;
    }

    void SliderTick (object sender, System.EventArgs e) {
      // 50 px per 30 ms tick. From the start position, panel_pass goes 500, 450, … 150. At 150 the
      // next step would fall below 113, so it snaps to 113 after 7 ticks and panel_account goes to
      // −287.
      int slide_increment = 50;

      // From account entry to pass entry
      if (validation_state == 1) {
        panel_account.Left -= slide_increment;
        panel_pass.Left -= slide_increment;
        // The test looks one step ahead, so the panel never overshoots left_edge. The final
        // position is always set exactly.
        if (panel_pass.Left - slide_increment < left_edge) {
          System.Windows.Forms.Timer t = (System.Windows.Forms.Timer)sender;
          t.Enabled = false;
          panel_pass.Left = left_edge;
          // −287 is left_edge − 400, which keeps the panels 400 px apart for the trip back.
          panel_account.Left = -287;
          System.Windows.Forms.TextBox password_box = (System.Windows.Forms.TextBox)panel_pass.Controls.Find("value_password", true)[0];
          password_box.Focus();
          // Puts the caret at the end of any existing text without selecting it.
          password_box.SelectionStart = password_box.Text.Length;
          password_box.SelectionLength = 0;
          t.Dispose();
        }
      } 
      // From pass entry back to account entry
      else if (validation_state == 0) {
        panel_account.Left += slide_increment;
        panel_pass.Left += slide_increment;
        // Back trip from −287: −237, −187, … 63, 113. At 113, 113 + 50 exceeds left_edge, so the
        // slide stops after 8 ticks and panel_pass ends at 513.
        if (panel_account.Left + slide_increment > left_edge) {
          System.Windows.Forms.Timer t = (System.Windows.Forms.Timer)sender;
          t.Enabled = false;
          panel_account.Left = left_edge;
          panel_pass.Left = 513;
          System.Windows.Forms.TextBox account_box = (System.Windows.Forms.TextBox)panel_account.Controls.Find("value_username", true)[0];
          account_box.Focus();
          account_box.SelectionStart = account_box.Text.Length;
          account_box.SelectionLength = 0;
          t.Dispose();
        }
      }
    }

    async void LoginSuccess () {
      // Clear the sign in form and show the sync progress instead
      for (int index = this.Controls.Count - 1; index >= 0; index--) {
        this.Controls[index].Dispose();
      }

      System.Windows.Forms.Label label_sync_status = new System.Windows.Forms.Label(); {
        label_sync_status.Text = "Login was successful, syncing...";
        label_sync_status.Font = new System.Drawing.Font("Calibri", 20, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_sync_status.ForeColor = System.Drawing.Color.FromArgb(34, 34, 34);
        label_sync_status.Size = new System.Drawing.Size(550, 100);
        label_sync_status.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        label_sync_status.Location = new System.Drawing.Point(0, 150);
      }
      this.Controls.Add(label_sync_status);

      System.Windows.Forms.ProgressBar system_check_progress = new System.Windows.Forms.ProgressBar(); {
        system_check_progress.Location = new System.Drawing.Point(100, 250);
        // The bar sits at x 100 and is the form width minus 220 wide.
        system_check_progress.Size = new System.Drawing.Size(this.Width - 220, 10);
        system_check_progress.Maximum = 100;
        system_check_progress.Value = 0;
        system_check_progress.Name = "system_check_progress";
      }
      this.Controls.Add(system_check_progress);

      Dep_Config.UserLogin();

      // Slow progress until the sync is done, then finish quickly
      System.Windows.Forms.Timer finish_load = new System.Windows.Forms.Timer();
      // Each 1200 ms tick adds 2 to a bar that has a maximum of 100, so without a finished sync it
      // takes about a minute to fill.
      finish_load.Interval = 1200;
      finish_load.Enabled = true;
      finish_load.Tick += new EventHandler(FinishSignInTick);

      System.Threading.CancellationTokenSource cancel_token = new System.Threading.CancellationTokenSource();
      // SYNC_ALL is cast to int and used as a millisecond timeout. The same token also cancels
      // Task.Run if it fires before the task starts.
      cancel_token.CancelAfter((int)Program.server_timeouts.SYNC_ALL);
      // The sync runs on a pool thread, and the await resumes on the UI thread, so the Interval
      // change below happens on the thread that owns the timer.
      // A sync that fails or is cancelled still finishes the form; the status window checks again.
      try
      {
        await System.Threading.Tasks.Task.Run(async () => {
          await Dep_Server_Polling.SyncWithLive(cancel_token.Token);
        }, cancel_token.Token);
      } catch (Exception ex)
      {
        Console.WriteLine(ex.ToString());
      }

      // Runs whether the sync succeeded, failed or was cancelled. At 35 ms per tick, the remaining
      // progress finishes in well under two seconds.
      finish_load.Interval = 35;
    }

    void FinishSignInTick (object sender, System.EventArgs e) {
      System.Windows.Forms.ProgressBar system_check_progress = (System.Windows.Forms.ProgressBar)this.Controls.Find("system_check_progress", true)[0];
      // Close happens on the tick that would reach the maximum. From 0 that is the 50th tick, when
      // Value is 98.
      if (system_check_progress.Value + 2 >= system_check_progress.Maximum)
      {
        ((System.Windows.Forms.Timer)sender).Dispose();
        // Close ends the window, and Dispose then releases it. The timer was disposed first, so no
        // tick can follow.
        Close();
        Dispose();
      } 
      else
      {
        system_check_progress.Value+=2;
      }
    }

    void ShowErrorMessage(string msg)
    {
      // Label should be collapsed
      if (msg.Trim().Length == 0)
      {
        label_error.Text = "";
        label_error.Visible = false;
      }
      else { 
        label_error.Text = msg;
        label_error.Visible = true;

        // All errors redraw the main button
        DrawCustomButton ("Next");
      }
    }

    async void ValidateAccount (string account_name)
    {
      // Set while a call is in flight. A second submit returns here silently.
      if (validation_busy) { return; }

      string attempt_user = account_name.Trim();
      if (attempt_user.Length == 0 || attempt_user == default_text_email) {
        ShowErrorMessage ("Email cannot be empty!");
        return;
      }

      string apiReturn = "";
      try 
      {
        DrawCustomButton ("Verifying");
        // The flag is set before the await, so it already guards the whole wait for the reply.
        validation_busy = true;
        apiReturn = await Dep_Server_APIs.CallAPI(
          "https://devices.vendor.example/api/fetch-user", 
          new System.Collections.Generic.Dictionary<string, string>(){
            { "u", attempt_user }
          }, 0);
      } catch (System.ArgumentOutOfRangeException)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      } finally
      {
        // Cleared on every exit from the call, whether it succeeds or fails, so the next submit is
        // allowed.
        validation_busy = false;
      }

      // An empty reply is treated like a failed call.
      if (apiReturn.Length == 0)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }

      // The reply must be a flat JSON object with string values; a reply that does not parse as
      // one shows the generic failure. A missing "error" key means success.
      System.Collections.Generic.Dictionary<string,string> apiJson;
      try
      {
        apiJson = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string,string>>(apiReturn); 
      } catch (Exception)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }
      if (apiJson.ContainsKey("error"))
      {
        string errorMsg = "";
        // Codes arrive as strings. Only "2" and "3" get specific text, and every other code shows
        // the generic failure.
        switch (apiJson["error"])
        {
          // Database error
          case "1":
            errorMsg = Dep_Server_APIs.GenericAPIFailure;
            break;
          // Invalid user profile
          case "2":
            errorMsg = "Email does not exist. If you would like to set up an account, please use the link below.";
            break;
          // Account is empty!
          case "3":
            errorMsg = "Email cannot be empty!";
            break; 
          // Unknown error code
          default:
            errorMsg = Dep_Server_APIs.GenericAPIFailure;
            break;
        }
        ShowErrorMessage(errorMsg);
        return;
      }

      try
      {
        // acc_user takes the typed email before the check. SwitchPanel shows it in the header only
        // if the server echoes it exactly.
        acc_user = attempt_user;
        // A reply with no "response" key throws KeyNotFoundException here, which ends in the
        // generic failure below.
        string returnedname = apiJson["response"];
        if (acc_user != returnedname) {
          ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
          return; 
        }
      } catch (Exception)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }

      // The email step passed. SwitchPanel moves to the password step and slides the panels.
      SwitchPanel();
    }
    
    async void ValidatePassword (string password)
    {
      if (validation_busy) { return; }

      // Guards against a password submit with no email from step one.
      if (acc_user.Trim().Length == 0) {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }

      // Validity check
      string attempt_pass = password.Trim();
      if (attempt_pass.Length == 0) {
        ShowErrorMessage ("Password cannot be empty!");
        return;
      }

      // AES encrypt with username
      string apiReturn = "";

      System.Collections.Generic.Dictionary<string,string> apiJson;
      try 
      {
        DrawCustomButton ("Verifying");
        // Dep_Config.currentuser holds the entered email only during the EncryptStringAES call,
        // then gets its previous value back, so the global is unchanged for the rest of the
        // program.
        string currentuser = Dep_Config.currentuser;
        Dep_Config.currentuser = acc_user;
        string encrypted_pass = Dep_AES_Encrypt.EncryptStringAES(attempt_pass, false);
        Dep_Config.currentuser = currentuser;
        // Set after encryption but still before the await. The finally below clears it.
        validation_busy = true;
        apiReturn = await Dep_Server_APIs.CallAPI(
          "https://devices.vendor.example/api/authenticate-user", 
          new System.Collections.Generic.Dictionary<string,string>(){
          { "u", acc_user },
          { "p", encrypted_pass }
        }, 0);
      } catch (System.ArgumentOutOfRangeException)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      } catch (Exception)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      } finally
      {
        validation_busy = false;
      }

      if (apiReturn.Length == 0)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }
      try
      {
        apiJson = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string,string>>(apiReturn);
      } catch (Exception)
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }
      
      // Same code scheme as the email step, but "2" here means a wrong password.
      if (apiJson.ContainsKey("error"))
      {
        string errorMsg = "";
        switch (apiJson["error"])
        {
          // Database error
          case "1":
            errorMsg = Dep_Server_APIs.GenericAPIFailure;
            break;
          // Wrong password
          case "2":
            errorMsg = "Password is incorrect. Please try again or click \"Forgot Password?\" to reset it.";
            break;
          // Password is empty!
          case "3":
            errorMsg = "Password cannot be empty!";
            break; 
          // Unknown error code
          default:
            errorMsg = Dep_Server_APIs.GenericAPIFailure;
            break;
        }
        ShowErrorMessage(errorMsg);
        return;
      }

      // All three keys must be present and, in the next check, non-blank, before anything is
      // stored.
      if (!apiJson.ContainsKey("r_stoken") || !apiJson.ContainsKey("r_ctoken")
      || !apiJson.ContainsKey("r_user")) 
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }

      if (apiJson["r_stoken"].Trim().Length == 0 || apiJson["r_ctoken"].Trim().Length == 0 || apiJson["r_user"].Trim().Length == 0) 
      {
        ShowErrorMessage(Dep_Server_APIs.GenericAPIFailure);
        return;
      }

      Console.WriteLine("Login session added to SQL");
      // The raw values are stored, not the trimmed copies used in the checks.
      Dep_Config.servertoken = apiJson["r_stoken"];
      Dep_Config.clienttoken = apiJson["r_ctoken"];
      Dep_Config.currentuser = apiJson["r_user"];
      // The sync setting comes from LoadUserSync, unlike the fixed value set by UseLocalAccount.
      Dep_Config.sync_enabled = Dep_Config.LoadUserSync();

      // Not awaited. LoginSuccess replaces the form's contents and closes the form when its own
      // progress completes.
      LoginSuccess();

    }

    /// <summary>
    /// Frees the components container, if any, then the form and its child controls through the
    /// base class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. It sets the header, logo, create-account link, hidden error label, and the
    /// two white border boxes at x −4 and x 486 that mask the sliding panels in a 584 by 461 client
    /// area.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(form_sign_in));
      this.label_header_left = new System.Windows.Forms.Label();
      this.pb_logo = new System.Windows.Forms.PictureBox();
      this.linklabel_create_account = new System.Windows.Forms.LinkLabel();
      this.label_error = new System.Windows.Forms.Label();
      this.pb_left_border = new System.Windows.Forms.PictureBox();
      this.pb_right_border = new System.Windows.Forms.PictureBox();
      this.label_create_account_suggest = new System.Windows.Forms.Label();
      ((System.ComponentModel.ISupportInitialize)(this.pb_logo)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pb_left_border)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.pb_right_border)).BeginInit();
      this.SuspendLayout();
      // 
      // label_header_left
      // 
      this.label_header_left.AutoSize = true;
      this.label_header_left.Font = new System.Drawing.Font("Calibri Light", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label_header_left.Location = new System.Drawing.Point(105, 50);
      this.label_header_left.MaximumSize = new System.Drawing.Size(200, 0);
      this.label_header_left.Name = "label_header_left";
      this.label_header_left.Size = new System.Drawing.Size(86, 33);
      this.label_header_left.TabIndex = 0;
      this.label_header_left.Text = "Sign in";
      // 
      // pb_logo
      // 
      this.pb_logo.Cursor = System.Windows.Forms.Cursors.Hand;
      this.pb_logo.Image = ((System.Drawing.Image)(resources.GetObject("pb_logo.Image")));
      this.pb_logo.InitialImage = null;
      this.pb_logo.Location = new System.Drawing.Point(424, 45);
      this.pb_logo.Name = "pb_logo";
      this.pb_logo.Size = new System.Drawing.Size(49, 40);
      this.pb_logo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
      this.pb_logo.TabIndex = 1;
      this.pb_logo.TabStop = false;
      this.pb_logo.Click += new System.EventHandler(this.pb_logo_Click);
      // 
      // linklabel_create_account
      // 
      this.linklabel_create_account.AutoSize = true;
      this.linklabel_create_account.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.linklabel_create_account.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
      this.linklabel_create_account.Location = new System.Drawing.Point(312, 433);
      this.linklabel_create_account.Name = "linklabel_create_account";
      this.linklabel_create_account.Size = new System.Drawing.Size(107, 19);
      this.linklabel_create_account.TabIndex = 3;
      this.linklabel_create_account.TabStop = true;
      this.linklabel_create_account.Text = "Create account";
      this.linklabel_create_account.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linklabel_create_account_LinkClicked);
      // 
      // label_error
      // 
      this.label_error.AutoSize = true;
      this.label_error.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label_error.ForeColor = System.Drawing.SystemColors.Desktop;
      this.label_error.Location = new System.Drawing.Point(112, 280);
      this.label_error.MaximumSize = new System.Drawing.Size(360, 0);
      this.label_error.MinimumSize = new System.Drawing.Size(360, 0);
      this.label_error.Name = "label_error";
      this.label_error.Size = new System.Drawing.Size(360, 18);
      this.label_error.TabIndex = 8;
      this.label_error.Text = "Here some error message may appear";
      this.label_error.Visible = false;
      // 
      // pb_left_border
      // 
      this.pb_left_border.BackColor = System.Drawing.SystemColors.Window;
      this.pb_left_border.Location = new System.Drawing.Point(-4, 12);
      this.pb_left_border.Name = "pb_left_border";
      this.pb_left_border.Size = new System.Drawing.Size(100, 440);
      this.pb_left_border.TabIndex = 9;
      this.pb_left_border.TabStop = false;
      // 
      // pb_right_border
      // 
      this.pb_right_border.BackColor = System.Drawing.SystemColors.Window;
      this.pb_right_border.Location = new System.Drawing.Point(486, 12);
      this.pb_right_border.Name = "pb_right_border";
      this.pb_right_border.Size = new System.Drawing.Size(100, 440);
      this.pb_right_border.TabIndex = 10;
      this.pb_right_border.TabStop = false;
      // 
      // label_create_account_suggest
      // 
      this.label_create_account_suggest.AutoSize = true;
      this.label_create_account_suggest.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label_create_account_suggest.ForeColor = System.Drawing.SystemColors.ControlText;
      this.label_create_account_suggest.Location = new System.Drawing.Point(155, 433);
      this.label_create_account_suggest.Name = "label_create_account_suggest";
      this.label_create_account_suggest.Size = new System.Drawing.Size(161, 19);
      this.label_create_account_suggest.TabIndex = 7;
      this.label_create_account_suggest.Text = "Don't have an account?";
      // 
      // form_sign_in
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.SystemColors.Window;
      this.ClientSize = new System.Drawing.Size(584, 461);
      this.Controls.Add(this.pb_right_border);
      this.Controls.Add(this.pb_left_border);
      this.Controls.Add(this.label_error);
      this.Controls.Add(this.linklabel_create_account);
      this.Controls.Add(this.label_create_account_suggest);
      this.Controls.Add(this.pb_logo);
      this.Controls.Add(this.label_header_left);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.MaximizeBox = false;
      this.Name = "form_sign_in";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "SELDELOR Renrirex Devices";
      ((System.ComponentModel.ISupportInitialize)(this.pb_logo)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pb_left_border)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.pb_right_border)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
