/*
 * Root object of the profiler JSON report, mapping only its SPSerialATADataType array.
 */
namespace Miletia.Agent.MacOS.SystemProfilerModels
{
    public class SystemProfiler
    {
        [Newtonsoft.Json.JsonPropertyAttribute("SPSerialATADataType")]
        public SPSerialATA.SPSerialATADataType[] SPSerialATADataType;
    }
}
