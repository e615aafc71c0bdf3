// Replacement for the AntiXSS library's Microsoft.Security.Application.Encoder (not served here):
// only the members the web manager calls, handing on to System.Web's HTML encoder (Mono's
// System.Web has no AntiXssEncoder).
namespace Microsoft.Security.Application
{
    using System.Web;

    public static class Encoder
    {
        public static string HtmlEncode(string input)
        {
            return HttpUtility.HtmlEncode(input);
        }
    }
}
