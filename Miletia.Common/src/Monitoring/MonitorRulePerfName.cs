namespace Miletia.Common.Monitoring {

    /// <summary>
    /// Holds fixed rule names as string constants.
    /// </summary>
    public class MonitorRulePerfName
    {
        public const string RulePerfDevice = "Device Performance Rule";
    }
}
