/*
 * Runs a hidden form that owns the tray icon, its status menu and the about dialog, and shows
 * notifications through balloons or message windows. GetInstance keeps one form per process. The
 * constructor fills the menu once and sets the icon, and each opening of the context menu
 * refreshes the write filter, addresses, host name and icon again. Callers use
 * ShowNotificationBubble for short balloons and ShowNotificationMessageBox when a reply is needed,
 * which turns the window's DialogResult into a NotificationResponse.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Miletia.Adapter.Common;
using Miletia.Common;
using Miletia.Common.Logging;
using Miletia.Common.Notification;
using Miletia.Notification.Windows.Footers;
using Utils = Miletia.Common.Utils;

namespace Miletia.Notification.Windows.Forms
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Created on the first GetInstance call and returned unchanged afterwards.
        /// </summary>
        private static MainForm instance;
        private static readonly object lockInstance = new object();

        public static MainForm GetInstance()
        {
            // The lock lets two threads making the first call at the same time create only one
            // form; every later call still takes the lock before returning the stored form.
            lock (MainForm.lockInstance)
            {
                if (MainForm.instance == null)
                {
                    MainForm.instance = new MainForm();
                }
            }

            return MainForm.instance;
        }

        /// <summary>
        /// Built by the field initializer, before the constructor body runs, and reused for every
        /// About click, since a form shown with ShowDialog is hidden rather than disposed when it
        /// closes.
        /// </summary>
        private readonly About aboutForm = new About();

        private MainForm()
        {
            this.InitializeComponent();

            this.Localization();

            this.Visible = false;
            this.ShowInTaskbar = false;

            Logger.GetLogger(this).Debug("Initialize Notification Windows");

            this.UpdateIpAddress();
            this.UpdateHostname();
            this.UpdateWriteFilter();
            // The tray setting is applied to the icon's visibility only here; later refreshes call
            // UpdateNotifyIcon without it and keep the current visibility.
            this.UpdateNotifyIcon(NotificationUtils.ShowTray());
        }

        private void Localization()
        {
            this.menuStatus.Text = Utils.Localization.Instance["Tray_Menu_Status"];
            this.aboutToolStripMenuItem.Text = Utils.Localization.Instance["Tray_Menu_About"];
            this.iPToolStripMenuItem.Text = Utils.Localization.Instance["Tray_Menu_Status_IP"];
            this.hostnameToolStripMenuItem.Text = Utils.Localization.Instance["Tray_Menu_Status_Hostname"];
            this.macToolStripMenuItem.Text = Utils.Localization.Instance["Tray_Menu_Status_Mac"];
            this.writeFilterToolStripMenuItem.Text = Utils.Localization.Instance["Tray_Menu_Status_WriteFilter"];
            this.managerToolStripMenuItem.Text = Utils.Localization.Instance["Tray_Menu_Status_Manager"];
            this.notify.Text = Utils.Localization.Instance["Tray_status"];
        }

        private void UpdateIpAddress()
        {
            string ip;
            string mac;
            string mask;
            string gateway;
            string dnsServers;

            // Stays null on a local server, where the manager item is hidden; otherwise the
            // manager address is shown in the menu and also handed to SetAddress.
            string managerUrl = null;
            if (!NotificationUtils.IsLocalServer())
            {
                /* get manager url */
                managerUrl = NotificationUtils.GetManagerUrl();
                this.managerToolStripMenuItem.Visible = true;
                this.managerToolStripMenuItem.Text = string.Format("{0} : {1}", Utils.Localization.Instance["Tray_Menu_Status_Manager"], managerUrl);
            }
            else
            {
                this.managerToolStripMenuItem.Visible = false;
            }
            var utils = AdapterFactory.GetInstance().GetUtils(null);
            // SetAddress fills all five out values, but only the IP and MAC are written to the
            // menu.
            utils.SetAddress(out ip, out mac, out mask, out gateway, out dnsServers, managerUrl);

            this.iPToolStripMenuItem.Text = string.Format("{0} : {1}", Utils.Localization.Instance["Tray_Menu_Status_IP"], ip);
            this.macToolStripMenuItem.Text = string.Format("{0} : {1}", Utils.Localization.Instance["Tray_Menu_Status_Mac"], mac);
        }

        private void UpdateWriteFilter()
        {
            string status;
            string type = string.Empty;

            // Availability sets the base status, Disabled or None; an enabled filter then
            // overrides it and adds its type in brackets.
            if (NotificationUtils.IsWriteFilterAvailable())
            {
                status = Utils.Localization.Instance["Common_Disabled"];
            }
            else
            {
                status = Utils.Localization.Instance["Common_None"];
            }

            if (NotificationUtils.IsWriteFilterEnabled())
            {
                status = Utils.Localization.Instance["Common_Enabled"];
                type = string.Format("[{0}]", NotificationUtils.GetWriteFilterType());
            }

            // An enabled filter of type T gives "caption : [T] Enabled", while an available but
            // disabled one gives "caption :  Disabled" with two spaces, because the type stays
            // empty.
            this.writeFilterToolStripMenuItem.Text = string.Format("{0} : {1} {2}", Utils.Localization.Instance["Tray_Menu_Status_WriteFilter"], type, status);
        }

        private void UpdateHostname()
        {
            this.hostnameToolStripMenuItem.Text = string.Format("{0} : {1}", Utils.Localization.Instance["Tray_Menu_Status_Hostname"], Environment.MachineName);
        }

        /// <summary>
        /// Always passes false, whatever is requested, so Show or Visible = true never display this
        /// form and only the tray icon appears.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }

        public void ShowNotificationBubble(NotificationMessage message)
        {
            // A DisplayTime of 0 falls back to 15; any other value, negative ones included, is
            // passed on unchanged.
            int time = message.DisplayTime == 0 ? 15 : message.DisplayTime;

            // A title is prefixed with a fixed product name and a dash; without a title only that
            // name is used.
            this.notify.BalloonTipTitle = !string.IsNullOrEmpty(message.Title) ? string.Format("{0} - {1}", "MileTia", message.Title) : "MileTia";
            // A null or empty message becomes a single space because ShowBalloonTip refuses empty text.
            this.notify.BalloonTipText = !string.IsNullOrEmpty(message.Message) ? message.Message : " ";

            this.notify.ShowBalloonTip(time);
        }

        public NotificationResponse ShowNotificationMessageBox(NotificationMessage message)
        {
            NotificationResponse response;

            string title = message.Title;
            // A null or empty title falls back to the configured product name.
            title = !string.IsNullOrEmpty(title) ? title : OemConfiguration.ProductName;

            MessageWindow window = new MessageWindow()
            {
                Message = message.Message,
                Title = title,
                Timeout = message.DisplayTime,
            };

            NotificationType type = message.Type;

            // The timeout text is shown only for positive display times, although Timeout receives
            // the value in every case.
            if (message.DisplayTime > 0)
            {
                window.ShowTimeoutText();
            }

            // Action and ActionAsk get Yes/No buttons; ActionLock and all other types get an OK
            // button.
            if (type == NotificationType.Action ||
                type == NotificationType.ActionAsk)
            {
                window.Footer = new FooterYesNo();
            }
            else
            {
                window.Footer = new FooterOk();
            }

            DialogResult ret;

            // The three action types open modally and receive the type, while all other types go
            // through Show.
            if (type == NotificationType.Action || type == NotificationType.ActionAsk || type == NotificationType.ActionLock)
            {
                ret = window.ShowDialog(type);
            }
            else
            {
                ret = window.Show();
            }

            // Yes, No and OK map to their matching responses; any other result becomes Close.
            switch (ret)
            {
                case DialogResult.Yes:
                    response = NotificationResponse.Yes;
                    break;

                case DialogResult.No:
                    response = NotificationResponse.No;
                    break;

                case DialogResult.OK:
                    response = NotificationResponse.Ok;
                    break;

                default:
                    response = NotificationResponse.Close;
                    break;
            }

            return response;
        }

        public void UpdateNotifyIcon(bool? showTray = null)
        {
            // Icons are looked up in an Icons folder under the current working directory.
            string basePath = string.Format("{0}{1}Icons", Directory.GetCurrentDirectory(), Path.DirectorySeparatorChar);

            try
            {
                /* get status */
                NotificationUtils.ServiceState state = NotificationUtils.IsServiceStarted();
                string icon = String.Empty;
                string text = String.Empty;

                /* switch icon */
                if (state == NotificationUtils.ServiceState.Started || state == NotificationUtils.ServiceState.Stopping)
                {
                    /* get icon */
                    if (NotificationUtils.IsWriteFilterAvailable() && !NotificationUtils.IsWriteFilterEnabled()) //-- WF actif mais désactivé
                    {
                        // The red icon marks a write filter that is available but not enabled.
                        icon = string.Format("{0}{1}{2}", basePath, Path.DirectorySeparatorChar, "wpda_redFull.ico");
                    }
                    else
                    {
                        icon = string.Format("{0}{1}{2}", basePath, Path.DirectorySeparatorChar, "wpdaon.ico");
                    }

                    // Stopping is shown as started, because the service state still counts as
                    // running here.
                    text = $"{Utils.Localization.Instance["Tray_status"]} [{Utils.Localization.Instance["Common_Started"]}]";
                }
                else if (state == NotificationUtils.ServiceState.Stopped || state == NotificationUtils.ServiceState.Starting)
                {
                    // Starting is shown as stopped until the service reports Started.
                    icon = string.Format("{0}{1}{2}", basePath, Path.DirectorySeparatorChar, "wpdaoff.ico");
                    text = $"{Utils.Localization.Instance["Tray_status"]} [{Utils.Localization.Instance["Common_Stopped"]}]";
                }

                // For any other state, icon and text stay empty: File.Exists on an empty path is
                // false, so the old icon remains, and the tooltip below is cleared.
                if (File.Exists(icon))
                {
                    this.notify.Icon = new Icon(icon, 16, 16);
                }

                /* update text */
                this.notify.Text = text;

                /* show tray */
                if (showTray.HasValue)
                {
                    // A null showTray leaves the icon's visibility as it is.
                    this.notify.Visible = showTray.Value;
                }
            }
            catch (Exception e)
            {
                // Any failure, an unreadable icon file for example, is logged and swallowed, so
                // callers such as the menu handler carry on.
                Logger.GetLogger(this).Error("Impossible to update status of tray icon");
                Logger.GetLogger(this).Error(e.Message);
                Logger.GetLogger(this).Error(e.StackTrace);
            }
        }

        private void ShowAbout()
        {
            // An open dialog is brought to the front instead of being shown a second time.
            if (!this.aboutForm.Visible)
            {
                this.aboutForm.ShowDialog();
            }
            else
            {
                this.aboutForm.Focus();
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.ShowAbout();
        }

        private void notifyMenu_Opening(object sender, CancelEventArgs e)
        {
            // Refreshes the menu before it opens, so it shows the current state; the icon's
            // visibility is kept because no tray setting is passed.
            this.UpdateWriteFilter();
            this.UpdateIpAddress();
            this.UpdateHostname();
            this.UpdateNotifyIcon();

            // Only Started shows the write filter item, so during Stopping it is hidden even
            // though the icon still shows the service as running.
            this.writeFilterToolStripMenuItem.Visible = (NotificationUtils.IsServiceStarted() == NotificationUtils.ServiceState.Started);
        }
    }
}
