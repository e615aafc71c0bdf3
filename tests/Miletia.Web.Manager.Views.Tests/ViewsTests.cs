using Xunit;

namespace Miletia.Web.Manager.Views.Tests
{
    /// <summary>
    /// The views rendered by the running web manager, as a browser gets them.
    /// </summary>
    public class ViewsTests : IClassFixture<ViewsHost>
    {
        private readonly ViewsHost host;

        public ViewsTests(ViewsHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Full pages (the sign-in page with its model, the shell with the menu of MenuHelper) come in
        /// the layout; a partial (a device menu group's modules, from MenuHelper.GetViews) comes alone.
        /// </summary>
        [Fact]
        public void PagesAndPartialsShowWhatTheirActionsGive()
        {
            var login = host.Get("Account/Login?returnUrl=%2FHistoryTasks%2FHistory");
            host.SignIn();
            var shell = host.Get("Manager/Index");
            var modules = host.Get("Single/Modules?menuGroup=Modules/Security");

            Assert.Contains("<script src=\"/Scripts/miletia.js\"></script>", login);
            Assert.Contains("<input type=\"hidden\" name=\"returnUrl\" value=\"/HistoryTasks/History\" />", login);
            Assert.Contains("<a href=\"#/Tasks/History\" data-menu=\"Tasks/History\" data-view=\"HistoryTasks/History\"", shell);
            Assert.DoesNotContain("<html", modules);
            Assert.Contains("data-selected=\"Security\"", modules);
            Assert.Contains("data-load=\"/DeviceSecurity/UsbModule\"", modules);
        }
    }
}
