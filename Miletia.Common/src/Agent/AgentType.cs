namespace Miletia.Common.Agent
{
    /// <summary>
    /// Kind of device an agent identity describes
    /// </summary>
    public enum AgentType
    {
        DESKTOP,
        ANDROID
    }
}
