using Miletia.Common.Update;

namespace Miletia.Manager.AutomaticPolicies
{
    /// <summary>
    /// Old trigger settings (Trig*) whose Update gives the trigger that replaces them (*Trigger).
    /// </summary>
    public interface IUpdatableTrigger : IUpdatableObject<IUpdatedTrigger>
    {
    }

    /// <summary>
    /// Trigger settings produced by the Update of an old trigger.
    /// </summary>
    public interface IUpdatedTrigger : IUpdatedObject
    {
    }
}
