// Replacement for the AntiXSS library's Microsoft.Security.Application.Encoder (not served here):
// only the members the web manager calls, handing on to System.Web's AntiXssEncoder.
namespace Microsoft.Security.Application
{
    using System.Web.Security.AntiXss;

    public static class Encoder
    {
        public static string HtmlEncode(string input)
        {
            return AntiXssEncoder.HtmlEncode(input, false);
        }
    }
}
