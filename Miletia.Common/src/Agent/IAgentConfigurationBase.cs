/*
 * Declares the settable agent settings: two port numbers, a pulse delay, a minimum and maximum
 * hello sleep, and an inventory switch.
 */
using Miletia.Common.Actions;
using Miletia.Common.Logging;

namespace Miletia.Common.Agent
{
    public interface IAgentConfigurationBase
    {
        int SynchronisationPort { get; set; }
        int EnlistmentPort { get; set; }
        int PulseDelay { get; set; }
        int HelloSleepMin { get; set; }
        int HelloSleepMax { get; set; }
        bool InventoryEnabled { get; set; }
    }
}
