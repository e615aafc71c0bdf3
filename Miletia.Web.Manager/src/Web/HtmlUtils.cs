using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace Miletia.Web.Manager.Web
{
    /// <summary>
    /// Script and style tags for the files of the user's language: the first of the user's
    /// cultures (then its language alone) whose file exists under the web root is used.
    /// </summary>
    public static class HtmlUtils
    {
        /// <summary>
        /// filePattern holds {0} for the culture, e.g. ~/Scripts/i18n/grid.locale-{0}.js; null when no
        /// culture has a file.
        /// </summary>
        public static string GetScriptLocalized(string filePattern, IList<string> cultures, string nonce)
        {
            var file = Candidates(cultures).Select(c => string.Format(filePattern, c)).FirstOrDefault(Exists);
            return file == null ? null : ScriptTag(file, nonce, null);
        }

        /// <summary>
        /// The localized copy of ~/path/name.js is ~/path/name.{culture}.js; the file itself is
        /// used when no culture has one, null when it does not exist either.
        /// </summary>
        public static string GetLocalizedScript(string fullFilePath, IList<string> cultures, string nonce, IHtmlString version)
        {
            var file = Localized(fullFilePath, cultures);
            return file == null ? null : ScriptTag(file, nonce, version);
        }

        public static string GetLocalizedStyle(string fullFilePath, IList<string> cultures, IHtmlString version)
        {
            var file = Localized(fullFilePath, cultures);
            return file == null ? null : string.Format("<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}\" />", Url(file, version));
        }

        private static string Localized(string fullFilePath, IList<string> cultures)
        {
            var extension = Path.GetExtension(fullFilePath);
            var name = fullFilePath.Substring(0, fullFilePath.Length - extension.Length);
            return Candidates(cultures).Select(c => name + "." + c + extension).Concat(new[] { fullFilePath }).FirstOrDefault(Exists);
        }

        private static IEnumerable<string> Candidates(IList<string> cultures)
        {
            return (cultures ?? new string[0]).Where(c => !string.IsNullOrWhiteSpace(c))
                .SelectMany(c => new[] { c.Trim(), c.Trim().Split('-')[0] }).Distinct();
        }

        private static bool Exists(string virtualPath)
        {
            var path = HostingEnvironment.MapPath(virtualPath);
            return path != null && File.Exists(path);
        }

        private static string ScriptTag(string file, string nonce, IHtmlString version)
        {
            return string.Format("<script type=\"text/javascript\" nonce=\"{0}\" src=\"{1}\"></script>", HttpUtility.HtmlAttributeEncode(nonce), Url(file, version));
        }

        private static string Url(string virtualPath, IHtmlString version)
        {
            var url = VirtualPathUtility.ToAbsolute(virtualPath);
            return version == null ? url : url + "?v=" + version;
        }
    }
}
