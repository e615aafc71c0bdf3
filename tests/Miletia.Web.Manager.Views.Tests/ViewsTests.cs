using System.Linq;
using System.Text.RegularExpressions;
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
            var login = host.Get("Account/Login?returnUrl=%2FHistoryTasks%2FHistory", out _, anonymous: true);
            host.SignIn();
            var shell = host.Get("Manager/Index");
            var modules = host.Get("Single/Modules?menuGroup=Modules/Security");

            Assert.Contains("src=\"/Scripts/miletia.js\"></script>", login);
            Assert.Contains("<input type=\"hidden\" name=\"returnUrl\" value=\"/HistoryTasks/History\" />", login);
            Assert.Contains("<a href=\"#/Tasks/History\" data-menu=\"Tasks/History\" data-view=\"HistoryTasks/History\"", shell);
            Assert.DoesNotContain("<html", modules);
            Assert.Contains("data-selected=\"Security\"", modules);
            Assert.Contains("data-load=\"/DeviceSecurity/UsbModule\"", modules);
        }

        /// <summary>
        /// Under the policy the controllers send (script-src 'nonce-…' 'strict-dynamic') a browser runs only the
        /// scripts that carry the response's nonce, and no inline event handler: the sign-in page and the shell.
        /// </summary>
        [Fact]
        public void PagesScriptsCarryTheNonceOfTheirPolicy()
        {
            var login = host.Get("Account/Login", out var loginPolicy, anonymous: true);
            host.SignIn();
            var shell = host.Get("Manager/Index", out var shellPolicy);

            foreach (var (page, policy) in new[] { (login, loginPolicy), (shell, shellPolicy) })
            {
                var nonce = Regex.Match(policy ?? "", "script-src 'nonce-([^']+)' 'strict-dynamic'").Groups[1].Value;
                Assert.NotEmpty(nonce);
                var scripts = Regex.Matches(page, "<script\\b[^>]*>").Cast<Match>().Select(x => x.Value).ToList();
                Assert.NotEmpty(scripts);
                Assert.All(scripts, script => Assert.Contains("nonce=\"" + nonce + "\"", script));
                Assert.DoesNotMatch("<[a-zA-Z][^>]*\\son[a-z]+\\s*=", page);
            }
        }
    }
}
