/*
 * Shows the about dialog of the tray application. The constructor lets the designer build the
 * controls and then replaces their placeholder texts with localized strings. Only after that does
 * it set the link data and fill the information box, because both read the already localized link
 * texts. The information box gets four lines, each a localized caption followed by a value read
 * from the running assembly, the operating system or the adapter utilities.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Miletia.Adapter.Common;
using Miletia.Common.Agent;
using Miletia.Common.Utils;
using Miletia.Notification.Windows;
using Utils = Miletia.Common.Utils;

namespace Miletia.Notification.Windows.Forms
{
    public partial class About : System.Windows.Forms.Form
    {
        /// <summary>
        /// Shared by all instances: the first construction fills it from the running assembly, and
        /// later constructions leave it as it is.
        /// </summary>
        private static Version version;

        public About()
        {
            this.InitializeComponent();

            // Must run before LoadInformationText, which copies the link texts set here into
            // LinkData.
            this.Localization();

            if (About.version == null)
            {
                this.InitializeAgentVersion();
            }

            this.LoadInformationText();
        }

        private void Localization()
        {
            this.lblCopyright.Text = string.Format("{0} © 2011-{1} MileTia SAS", Utils.Localization.Instance["About_copyright"], DateTime.Today.Year);
            this.lblCompany.Text = Utils.Localization.Instance["Tray_About_Company"];
            this.lblWebsite.Text = Utils.Localization.Instance["Tray_About_WebSite"];
            this.lblEmail.Text = Utils.Localization.Instance["Tray_About_Email"];
            this.lblSystemInfo.Text = Utils.Localization.Instance["Tray_About_SystemInfo"];
            this.btnOk.Text = Utils.Localization.Instance["Common_OK"];
            this.lnkEmail.Text = Utils.Localization.Instance["Tray_About_addressmail"];
            this.lnkWebsite.Text = Utils.Localization.Instance["About_website_value"];
            this.Text = Utils.Localization.Instance["Tray_status"];
        }

        private void InitializeAgentVersion()
        {
            About.version = GetType().Assembly.GetName().Version;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            this.CloseForm();
        }

        private void CloseForm()
        {
            this.Close();
        }

        private void LoadInformationText()
        {
            // Each link label stores its localized text as LinkData, and for the website this is
            // the value lnkWebsite_LinkClicked later passes to Process.Start.
            this.lnkWebsite.Links.Add(new LinkLabel.Link(){ LinkData = this.lnkWebsite.Text });
            this.lnkEmail.Links.Add(new LinkLabel.Link(){ LinkData = this.lnkEmail.Text });

            StringBuilder builder = new StringBuilder();
            // AppendLine ends every entry with a line break, so the box gets four lines followed
            // by an empty one.
            builder.AppendLine(string.Format("{0} : {1}", Utils.Localization.Instance["Tray_About_DA_Version"], this.GetDeviceAgentVersion()))
                .AppendLine(string.Format("{0} : {1}", Utils.Localization.Instance["Tray_About_Web_Agent_Version"], this.GetDeviceWebVersion()))
                .AppendLine(string.Format("{0} : {1}", Utils.Localization.Instance["Tray_About_Platform_Version"], this.GetWindowsVersion()))
                .AppendLine(string.Format("{0} : {1}", Utils.Localization.Instance["Tray_About_Framework_Version"], this.GetDotNetFrameworkVersion()));
            this.txtInformation.Text = builder.ToString();
        }

        private string GetDeviceAgentVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        private string GetDeviceWebVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        private string GetWindowsVersion()
        {
            return Environment.OSVersion.VersionString;
        }

        private string GetDotNetFrameworkVersion()
        {
            // The framework version comes from the adapter utilities selected by the notification
            // observer key.
            return AdapterFactory.GetInstance().GetUtils(NotificationUtils.NotificationObserver).GetFrameworkVersion();
        }

        private void lnkWebsite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // LinkData holds the localized website text set in LoadInformationText, and that text
            // is started as it stands.
            Process.Start(e.Link.LinkData.ToString());
        }
    }
}
