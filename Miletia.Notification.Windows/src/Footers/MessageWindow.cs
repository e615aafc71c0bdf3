using System;
using System.Drawing;
using System.Windows.Forms;
using Miletia.Common.Notification;

namespace Miletia.Notification.Windows.Footers
{
	/// <summary>
	/// Window that shows a notification text above a footer of answer buttons. With a timeout it
	/// closes by itself after that many seconds, answering nothing (DialogResult.None).
	/// </summary>
	public class MessageWindow : Form
	{
		private readonly Label lblMessage = new Label { Dock = DockStyle.Fill, Padding = new Padding(10) };
		private readonly Label lblTimeout = new Label { Dock = DockStyle.Bottom, Visible = false };
		private readonly Timer timer = new Timer { Interval = 1000 };
		private Footer footer;
		private int remaining;

		public MessageWindow()
		{
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ClientSize = new Size(400, 160);
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.lblTimeout);
			this.timer.Tick += this.OnTick;
			this.Shown += (s, e) => { this.remaining = this.Timeout; if (this.Timeout > 0) this.timer.Start(); };
			this.FormClosed += (s, e) => this.timer.Stop();
		}

		public string Message
		{
			get { return this.lblMessage.Text; }
			set { this.lblMessage.Text = value; }
		}

		public string Title
		{
			get { return this.Text; }
			set { this.Text = value; }
		}

		/// <summary>
		/// Seconds before the window closes by itself; 0 or less keeps it open until answered.
		/// </summary>
		public int Timeout { get; set; }

		public Footer Footer
		{
			get { return this.footer; }
			set
			{
				if (this.footer != null)
				{
					this.Controls.Remove(this.footer);
				}
				this.footer = value;
				this.Controls.Add(value);
			}
		}

		/// <summary>
		/// Shows the seconds left before the window closes by itself.
		/// </summary>
		public void ShowTimeoutText()
		{
			this.lblTimeout.Text = string.Format("{0} s", this.Timeout);
			this.lblTimeout.Visible = true;
		}

		/// <summary>
		/// Shows the window modal and on top. An ActionLock message has no close box, so only a
		/// footer button or the timeout ends it.
		/// </summary>
		public DialogResult ShowDialog(NotificationType type)
		{
			this.TopMost = true;
			this.ControlBox = type != NotificationType.ActionLock;
			return this.ShowDialog();
		}

		/// <summary>
		/// Shows the window as a normal window and waits until it is answered or closed.
		/// </summary>
		public new DialogResult Show()
		{
			Application.Run(this);
			return this.DialogResult;
		}

		private void OnTick(object sender, EventArgs e)
		{
			this.remaining--;
			this.lblTimeout.Text = string.Format("{0} s", this.remaining);
			if (this.remaining <= 0)
			{
				this.DialogResult = DialogResult.None;
				this.Close();
			}
		}
	}
}
