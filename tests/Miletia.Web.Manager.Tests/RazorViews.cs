using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using System.Web.Mvc.Razor;
using System.Web.Razor;
using System.Web.WebPages;
using System.Xml.Linq;
using Microsoft.CSharp;
using Miletia.Agents.Tests;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The web manager's views as its site compiles them (MVC's Razor host with the namespaces of
    /// Views/web.config), from Miletia.Web.Manager/Views/{controller}/{view}.cshtml, rendered into
    /// the response of the action that gives them: outside an ASP.NET host MVC's own engines find
    /// no view. A rendered view keeps its HTML.
    /// </summary>
    public sealed class RazorViews : IViewEngine
    {
        public ViewEngineResult FindPartialView(ControllerContext context, string viewName, bool useCache)
        {
            var path = Path.Combine(AgentFolder.RepositoryRoot, "Miletia.Web.Manager", "Views", context.RouteData.GetRequiredString("controller"), viewName + ".cshtml");
            return File.Exists(path) ? new ViewEngineResult(new View(path), this) : new ViewEngineResult(new[] { path });
        }

        public ViewEngineResult FindView(ControllerContext context, string viewName, string masterName, bool useCache) => FindPartialView(context, viewName, useCache);

        public void ReleaseView(ControllerContext context, IView view)
        {
        }

        public sealed class View : IView
        {
            private readonly string path;

            public View(string path)
            {
                this.path = path;
            }

            public string Html { get; private set; }

            public void Render(ViewContext viewContext, TextWriter writer)
            {
                var views = Path.GetDirectoryName(Path.GetDirectoryName(path));
                var host = new MvcWebPageRazorHost("/Views/" + path.Substring(views.Length + 1), path);
                foreach (var add in XDocument.Load(Path.Combine(views, "web.config")).Descendants("namespaces").Elements("add"))
                {
                    host.NamespaceImports.Add((string)add.Attribute("namespace"));
                }
                GeneratorResults code;
                using (var reader = File.OpenText(path))
                {
                    code = new RazorTemplateEngine(host).GenerateCode(reader);
                }
                var references = AppDomain.CurrentDomain.GetAssemblies().Where(x => !x.IsDynamic && x.Location != string.Empty)
                    .GroupBy(x => x.GetName().Name).Select(x => x.First().Location).ToArray();
                var compiled = new CSharpCodeProvider().CompileAssemblyFromDom(new CompilerParameters(references), code.GeneratedCode);
                if (compiled.Errors.HasErrors)
                {
                    throw new InvalidOperationException(path + ": " + string.Join(Environment.NewLine, compiled.Errors.Cast<CompilerError>()));
                }
                var page = (WebViewPage)Activator.CreateInstance(compiled.CompiledAssembly.GetTypes().Single(x => typeof(WebViewPage).IsAssignableFrom(x)));
                page.VirtualPath = host.VirtualPath;
                page.ViewContext = viewContext;
                page.ViewData = viewContext.ViewData;
                page.InitHelpers();
                var html = new StringWriter();
                page.ExecutePageHierarchy(new WebPageContext(viewContext.HttpContext, null, null), html, null);
                Html = html.ToString();
                writer.Write(Html);
            }
        }
    }
}
