namespace Miletia.Common.Command
{
    /// <summary>
    /// Command sent to the agent before the others, even when they block.
    /// </summary>
    public interface IPriorityCommand
    {
    }
}
