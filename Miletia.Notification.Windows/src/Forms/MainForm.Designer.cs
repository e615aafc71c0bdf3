namespace Miletia.Notification.Windows.Forms
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notify = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifyMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.iPToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hostnameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.macToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.writeFilterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.managerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.separator1 = new System.Windows.Forms.ToolStripSeparator();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notifyMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // notify
            // 
            this.notify.ContextMenuStrip = this.notifyMenu;
            this.notify.Text = "Miletia Device Agent";
            this.notify.Visible = true;
            // 
            // notifyMenu
            // 
            this.notifyMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuStatus,
            this.separator1,
            this.aboutToolStripMenuItem});
            this.notifyMenu.Name = "notifyMenu";
            this.notifyMenu.Size = new System.Drawing.Size(181, 76);
            this.notifyMenu.Opening += new System.ComponentModel.CancelEventHandler(this.notifyMenu_Opening);
            // 
            // menuStatus
            // 
            this.menuStatus.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.iPToolStripMenuItem,
            this.hostnameToolStripMenuItem,
            this.macToolStripMenuItem,
            this.writeFilterToolStripMenuItem,
            this.managerToolStripMenuItem});
            this.menuStatus.Name = "menuStatus";
            this.menuStatus.Size = new System.Drawing.Size(180, 22);
            this.menuStatus.Text = "Status";
            // 
            // iPToolStripMenuItem
            // 
            this.iPToolStripMenuItem.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.iPToolStripMenuItem.Name = "iPToolStripMenuItem";
            this.iPToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.iPToolStripMenuItem.Text = "IP :";
            // 
            // hostnameToolStripMenuItem
            // 
            this.hostnameToolStripMenuItem.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.hostnameToolStripMenuItem.Name = "hostnameToolStripMenuItem";
            this.hostnameToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.hostnameToolStripMenuItem.Text = "Hostname :";
            // 
            // macToolStripMenuItem
            // 
            this.macToolStripMenuItem.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.macToolStripMenuItem.Name = "macToolStripMenuItem";
            this.macToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.macToolStripMenuItem.Text = "Mac :";
            // 
            // writeFilterToolStripMenuItem
            // 
            this.writeFilterToolStripMenuItem.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.writeFilterToolStripMenuItem.Name = "writeFilterToolStripMenuItem";
            this.writeFilterToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.writeFilterToolStripMenuItem.Text = "Write Filter : Off";
            // 
            // managerToolStripMenuItem
            // 
            this.managerToolStripMenuItem.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.managerToolStripMenuItem.Name = "managerToolStripMenuItem";
            this.managerToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.managerToolStripMenuItem.Text = "Manager :";
            this.managerToolStripMenuItem.Visible = false;
            // 
            // separator1
            // 
            this.separator1.Name = "separator1";
            this.separator1.Size = new System.Drawing.Size(177, 6);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(180, 22);
            this.aboutToolStripMenuItem.Text = "About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Name = "MainForm";
            this.Text = "Form1";
            this.notifyMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.NotifyIcon notify;
        private System.Windows.Forms.ContextMenuStrip notifyMenu;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem menuStatus;
        private System.Windows.Forms.ToolStripSeparator separator1;
        private System.Windows.Forms.ToolStripMenuItem iPToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem writeFilterToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem macToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hostnameToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem managerToolStripMenuItem;
    }
}
