using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Miletia.InstallScreen.Launcher
{
    public class FrmContainer : Form
    {
        private IContainer components;

        private Panel MainPanel;
        private InstallScreen.InstallScreen installScreen1;

        public FrmContainer()
        {
            InitializeComponent();
        }

        private void FrmContainer_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Every close request is refused unless Windows is shutting down, so the user cannot
            // dismiss the screen but the system can still shut down.
            e.Cancel = e.CloseReason != CloseReason.WindowsShutDown;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var appRootPath = Directory.GetCurrentDirectory();

            var path = string.Format("{0}{1}Icons", appRootPath, Path.DirectorySeparatorChar);


            var pathIcon = string.Format("{0}{1}{2}", path, Path.DirectorySeparatorChar, "wpdaon.ico");
            var resources = new ComponentResourceManager(typeof(FrmContainer));
            MainPanel = new Panel();
            installScreen1 = new InstallScreen.InstallScreen();
            MainPanel.SuspendLayout();
            SuspendLayout();

            MainPanel.Anchor = AnchorStyles.None;
            MainPanel.BackColor = System.Drawing.Color.White;
            MainPanel.Controls.Add(installScreen1);
            MainPanel.Location = new System.Drawing.Point(0, 0);
            MainPanel.Name = "MainPanel";
            MainPanel.Size = new System.Drawing.Size(730, 287);
            MainPanel.TabIndex = 0;

            installScreen1.AutoSize = true;
            installScreen1.BackColor = System.Drawing.Color.Snow;
            installScreen1.BackgroundImage = Properties.Resources.ihm_persistance;
            installScreen1.BorderStyle = BorderStyle.FixedSingle;
            installScreen1.Dock = DockStyle.Fill;
            installScreen1.Location = new System.Drawing.Point(0, 0);
            installScreen1.Name = "installScreen1";
            installScreen1.Padding = new Padding(15);
            installScreen1.Size = new System.Drawing.Size(730, 287);
            installScreen1.TabIndex = 0;

            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.Black;
            ClientSize = new System.Drawing.Size(730, 287);
            ControlBox = false;
            Controls.Add(MainPanel);
            Cursor = Cursors.Default;
            FormBorderStyle = FormBorderStyle.None;
            Icon = new System.Drawing.Icon(pathIcon);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmContainer";
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Miletia Device Agent Service - Updating Configuration...";
            TopMost = true;
            WindowState = FormWindowState.Maximized;
            FormClosing += FrmContainer_FormClosing;
            MainPanel.ResumeLayout(false);
            MainPanel.PerformLayout();
            ResumeLayout(false);
        }
    }
}
