using System.Windows.Forms;

namespace Miletia.Notification.Windows.Footers
{
	/// <summary>
	/// Button bar at the bottom of a <see cref="MessageWindow"/>; each button closes the window
	/// with its own dialog result.
	/// </summary>
	public abstract class Footer : FlowLayoutPanel
	{
		protected Footer(params DialogResult[] results)
		{
			this.FlowDirection = FlowDirection.RightToLeft;
			this.Dock = DockStyle.Bottom;
			this.Height = 40;
			// Added right to left, so the last result given is the leftmost button.
			foreach (DialogResult result in results)
			{
				this.Controls.Add(new Button { Text = result.ToString(), DialogResult = result });
			}
		}
	}

	public class FooterOk : Footer
	{
		public FooterOk() : base(DialogResult.OK)
		{
		}
	}

	public class FooterYesNo : Footer
	{
		public FooterYesNo() : base(DialogResult.No, DialogResult.Yes)
		{
		}
	}
}
