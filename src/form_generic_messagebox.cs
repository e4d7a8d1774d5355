/*
 * Builds a fixed-size dialog entirely in code. When it closes, it removes itself from
 * Program.active_messageboxes, so a shutdown only closes boxes that whoever showed them added to
 * that list.
 */
using System;

namespace BraraTra
{
  /// <summary>
  /// A small window with a title, a message and a button that closes it (the About box).
  /// </summary>
  public class form_generic_messagebox : System.Windows.Forms.Form
  {
    public form_generic_messagebox (string title, string message)
    {
      Text = title;
      BackColor = System.Drawing.SystemColors.Window;
      FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      // With no minimize or maximize box and a FixedSingle border, the window can't be resized, so
      // the layout stays as placed.
      MinimizeBox = false;
      StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      ClientSize = new System.Drawing.Size(380, 150);

      System.Windows.Forms.Label label_message = new System.Windows.Forms.Label(); {
        label_message.Location = new System.Drawing.Point(15, 15);
        label_message.Size = new System.Drawing.Size(350, 80);
        label_message.Font = new System.Drawing.Font("Calibri", 11, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        label_message.ForeColor = System.Drawing.Color.FromArgb(34, 34, 34);
        label_message.Text = message;
        label_message.Name = "label_message";
      }

      System.Windows.Forms.Button button_close = new System.Windows.Forms.Button(); {
        button_close.Location = new System.Drawing.Point(285, 108);
        button_close.Size = new System.Drawing.Size(80, 28);
        button_close.Text = "OK";
        button_close.Name = "button_close";
        // OK only closes the window; the FormClosed handler below does the untracking.
        button_close.Click += (sender, e) => { Close(); };
      }

      Controls.Add(label_message);
      Controls.Add(button_close);
      // Pressing Enter clicks OK.
      AcceptButton = button_close;

      // Program tracks the open boxes so a shutdown can close them
      FormClosed += (sender, e) => { Program.active_messageboxes.Remove(this); };
    }
  }
}
