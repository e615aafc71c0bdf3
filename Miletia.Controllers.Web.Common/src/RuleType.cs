/*
 * String constants for six perf rule identifiers; as const strings they are compiled into every
 * caller that uses them.
 */
namespace Miletia.Controllers.Web.Common
{
    public class RuleType
    {
        public const string PerfApps = "perfapps";
        public const string PerfService = "perfservice";
        public const string PerfRam = "perfram";
        public const string PerfCPU = "perfcpu";
        public const string PerfTemp = "perftemp";
        public const string PerfFilter = "perffilter";
    }
}
