using System.Drawing;
using System.Windows.Forms;

namespace BraraTra
{
    partial class form_syncer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // notify_core was created with this container, so disposing components also disposes
            // the tray icon.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(form_syncer));
            this.notify_core = new System.Windows.Forms.NotifyIcon(this.components);
            this.pb_bg_core = new System.Windows.Forms.PictureBox();
            this.label_login_status = new System.Windows.Forms.Label();
            this.linklabel_sign_in = new System.Windows.Forms.LinkLabel();
            this.pb_menu = new System.Windows.Forms.PictureBox();
            this.label_status_server = new System.Windows.Forms.Label();
            this.label_status_server_conn = new System.Windows.Forms.Label();
            this.label_status_server_uptime = new System.Windows.Forms.Label();
            this.label_status_device = new System.Windows.Forms.Label();
            this.label_latest_readings = new System.Windows.Forms.Label();
            this.panel_latest_readings = new System.Windows.Forms.Panel();
            this.linklabel_view_all_samples = new System.Windows.Forms.LinkLabel();
            this.label_status_server_conn_val = new System.Windows.Forms.Label();
            this.label_status_syncing = new System.Windows.Forms.Label();
            this.panel_device_list = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.pb_bg_core)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_menu)).BeginInit();
            this.panel_latest_readings.SuspendLayout();
            this.SuspendLayout();
            // 
            // notify_core
            // 
            this.notify_core.Icon = ((System.Drawing.Icon)(resources.GetObject("notify_core.Icon")));
            this.notify_core.Text = "SELDELOR Renrirex Device Cloud";
            this.notify_core.Visible = true;
            // 
            // pb_bg_core
            // 
            this.pb_bg_core.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pb_bg_core.Location = new System.Drawing.Point(0, 0);
            this.pb_bg_core.Name = "pb_bg_core";
            this.pb_bg_core.Size = new System.Drawing.Size(360, 400);
            this.pb_bg_core.TabIndex = 0;
            this.pb_bg_core.TabStop = false;
            // 
            // label_login_status
            // 
            this.label_login_status.AutoSize = true;
            this.label_login_status.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_login_status.Location = new System.Drawing.Point(8, 13);
            this.label_login_status.MaximumSize = new System.Drawing.Size(314, 0);
            this.label_login_status.Name = "label_login_status";
            this.label_login_status.Size = new System.Drawing.Size(91, 18);
            this.label_login_status.TabIndex = 1;
            this.label_login_status.Text = "Not signed in.";
            // 
            // linklabel_sign_in
            // 
            this.linklabel_sign_in.AutoSize = true;
            this.linklabel_sign_in.BackColor = System.Drawing.SystemColors.Window;
            this.linklabel_sign_in.Font = new System.Drawing.Font("Calibri Light", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linklabel_sign_in.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.linklabel_sign_in.Location = new System.Drawing.Point(100, 13);
            this.linklabel_sign_in.Name = "linklabel_sign_in";
            this.linklabel_sign_in.Size = new System.Drawing.Size(47, 18);
            this.linklabel_sign_in.TabIndex = 2;
            this.linklabel_sign_in.TabStop = true;
            this.linklabel_sign_in.Text = "Sign in";
            this.linklabel_sign_in.TextAlign = System.Drawing.ContentAlignment.TopRight;
            this.linklabel_sign_in.VisitedLinkColor = System.Drawing.Color.Blue;
            this.linklabel_sign_in.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linklabel_sign_in_LinkClicked);
            // 
            // pb_menu
            // 
            this.pb_menu.BackColor = System.Drawing.SystemColors.WindowText;
            this.pb_menu.Cursor = System.Windows.Forms.Cursors.Hand;
            this.pb_menu.Location = new System.Drawing.Point(319, 1);
            this.pb_menu.Name = "pb_menu";
            this.pb_menu.Size = new System.Drawing.Size(40, 39);
            this.pb_menu.TabIndex = 3;
            this.pb_menu.TabStop = false;
            // 
            // label_status_server
            // 
            this.label_status_server.AutoSize = true;
            this.label_status_server.Font = new System.Drawing.Font("Calibri Light", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_status_server.Location = new System.Drawing.Point(6, 54);
            this.label_status_server.Name = "label_status_server";
            this.label_status_server.Size = new System.Drawing.Size(100, 21);
            this.label_status_server.TabIndex = 4;
            this.label_status_server.Text = "Server status";
            // 
            // label_status_server_conn
            // 
            this.label_status_server_conn.AutoSize = true;
            this.label_status_server_conn.Font = new System.Drawing.Font("Calibri Light", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_status_server_conn.Location = new System.Drawing.Point(8, 79);
            this.label_status_server_conn.Name = "label_status_server_conn";
            this.label_status_server_conn.Size = new System.Drawing.Size(71, 15);
            this.label_status_server_conn.TabIndex = 6;
            this.label_status_server_conn.Text = "Connection:";
            // 
            // label_status_server_uptime
            // 
            this.label_status_server_uptime.AutoSize = true;
            this.label_status_server_uptime.Font = new System.Drawing.Font("Calibri Light", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_status_server_uptime.Location = new System.Drawing.Point(8, 98);
            this.label_status_server_uptime.Name = "label_status_server_uptime";
            this.label_status_server_uptime.Size = new System.Drawing.Size(69, 15);
            this.label_status_server_uptime.TabIndex = 14;
            this.label_status_server_uptime.Text = "Sync status:";
            // 
            // label_status_device
            // 
            this.label_status_device.AutoSize = true;
            this.label_status_device.Font = new System.Drawing.Font("Calibri Light", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_status_device.Location = new System.Drawing.Point(6, 130);
            this.label_status_device.Name = "label_status_device";
            this.label_status_device.Size = new System.Drawing.Size(118, 21);
            this.label_status_device.TabIndex = 15;
            this.label_status_device.Text = "Device manager";
            // 
            // label_latest_readings
            // 
            this.label_latest_readings.AutoSize = true;
            this.label_latest_readings.Font = new System.Drawing.Font("Calibri Light", 12.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_latest_readings.Location = new System.Drawing.Point(6, 234);
            this.label_latest_readings.Name = "label_latest_readings";
            this.label_latest_readings.Size = new System.Drawing.Size(118, 21);
            this.label_latest_readings.TabIndex = 19;
            this.label_latest_readings.Text = "Latest Readings";
            // 
            // panel_latest_readings
            // 
            this.panel_latest_readings.AutoScroll = true;
            this.panel_latest_readings.BackColor = System.Drawing.SystemColors.Window;
            this.panel_latest_readings.Controls.Add(this.linklabel_view_all_samples);
            this.panel_latest_readings.Location = new System.Drawing.Point(1, 258);
            this.panel_latest_readings.Name = "panel_latest_readings";
            this.panel_latest_readings.Size = new System.Drawing.Size(347, 140);
            this.panel_latest_readings.TabIndex = 20;
            // 
            // linklabel_view_all_samples
            // 
            this.linklabel_view_all_samples.AutoSize = true;
            this.linklabel_view_all_samples.Font = new System.Drawing.Font("Calibri Light", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.linklabel_view_all_samples.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
            this.linklabel_view_all_samples.Location = new System.Drawing.Point(8, 5);
            this.linklabel_view_all_samples.Name = "linklabel_view_all_samples";
            this.linklabel_view_all_samples.Size = new System.Drawing.Size(92, 15);
            this.linklabel_view_all_samples.TabIndex = 0;
            this.linklabel_view_all_samples.TabStop = true;
            this.linklabel_view_all_samples.Tag = "all";
            this.linklabel_view_all_samples.Text = "View all samples";
            this.linklabel_view_all_samples.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ShowSeriesSelector);
            // 
            // label_status_server_conn_val
            // 
            this.label_status_server_conn_val.AutoSize = true;
            this.label_status_server_conn_val.Font = new System.Drawing.Font("Calibri Light", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_status_server_conn_val.Location = new System.Drawing.Point(85, 79);
            this.label_status_server_conn_val.Name = "label_status_server_conn_val";
            this.label_status_server_conn_val.Size = new System.Drawing.Size(115, 15);
            this.label_status_server_conn_val.TabIndex = 21;
            this.label_status_server_conn_val.Text = "Searching for service";
            // 
            // label_status_syncing
            // 
            this.label_status_syncing.AutoSize = true;
            this.label_status_syncing.Font = new System.Drawing.Font("Calibri Light", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label_status_syncing.Location = new System.Drawing.Point(85, 98);
            this.label_status_syncing.Name = "label_status_syncing";
            this.label_status_syncing.Size = new System.Drawing.Size(37, 15);
            this.label_status_syncing.TabIndex = 22;
            this.label_status_syncing.Text = "          ";
            // 
            // panel_device_list
            // 
            this.panel_device_list.AutoScroll = true;
            this.panel_device_list.BackColor = System.Drawing.SystemColors.Window;
            this.panel_device_list.Location = new System.Drawing.Point(1, 152);
            this.panel_device_list.Name = "panel_device_list";
            this.panel_device_list.Size = new System.Drawing.Size(347, 68);
            this.panel_device_list.TabIndex = 23;
            // 
            // form_syncer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(360, 400);
            this.Controls.Add(this.panel_device_list);
            this.Controls.Add(this.label_status_syncing);
            this.Controls.Add(this.label_status_server_conn_val);
            this.Controls.Add(this.panel_latest_readings);
            this.Controls.Add(this.label_latest_readings);
            this.Controls.Add(this.label_status_device);
            this.Controls.Add(this.label_status_server_uptime);
            this.Controls.Add(this.label_status_server_conn);
            this.Controls.Add(this.label_status_server);
            this.Controls.Add(this.linklabel_sign_in);
            this.Controls.Add(this.pb_menu);
            this.Controls.Add(this.label_login_status);
            this.Controls.Add(this.pb_bg_core);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "form_syncer";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "SELDELOR Renrirex Devices";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            ((System.ComponentModel.ISupportInitialize)(this.pb_bg_core)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pb_menu)).EndInit();
            this.panel_latest_readings.ResumeLayout(false);
            this.panel_latest_readings.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.NotifyIcon notify_core;
        private System.Windows.Forms.PictureBox pb_bg_core;
        private System.Windows.Forms.Label label_login_status;
        private System.Windows.Forms.LinkLabel linklabel_sign_in;
        private System.Windows.Forms.PictureBox pb_menu;
        private System.Windows.Forms.Label label_status_server;
        private System.Windows.Forms.Label label_status_server_conn;
        private System.Windows.Forms.Label label_status_server_uptime;
        private System.Windows.Forms.Label label_status_device;
        private System.Windows.Forms.Label label_latest_readings;
        private System.Windows.Forms.Panel panel_latest_readings;
        private System.Windows.Forms.Label label_status_server_conn_val;
        private System.Windows.Forms.Label label_status_syncing;
        private System.Windows.Forms.Panel panel_device_list;
        private System.Windows.Forms.LinkLabel linklabel_view_all_samples;

        /// <summary>
        /// Custom render class for the menu strip
        /// </summary>
        private class CustomMenuRender : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// The renderer draws the menu with the colours from CustomMenuColors.
            /// </summary>
            public CustomMenuRender()
                : base(new CustomMenuColors()) {}
        }

        /// <summary>
        /// Colors for the top menu strip
        /// </summary>
        private class CustomMenuColors : ProfessionalColorTable
        {
            /// <summary>
            /// The hover fill and item border use the same grey, so a selected item shows no
            /// separate border line.
            /// </summary>
            public override Color MenuItemSelected { get { return Color.FromArgb(223, 223, 223); } }
            public override Color MenuItemBorder { get { return Color.FromArgb(223, 223, 223); } }
            public override Color MenuBorder { get { return Color.FromArgb(191, 191, 191); } }
        }
    }

}
