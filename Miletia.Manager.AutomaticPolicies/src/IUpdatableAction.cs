using Miletia.Common.Update;

namespace Miletia.Manager.AutomaticPolicies
{
    /// <summary>
    /// Old action settings (Act*) whose Update gives the action that replaces them (*Action).
    /// </summary>
    public interface IUpdatableAction : IUpdatableObject<IUpdatedAction>
    {
    }

    /// <summary>
    /// Action settings produced by the Update of an old action.
    /// </summary>
    public interface IUpdatedAction : IUpdatedObject
    {
    }
}
