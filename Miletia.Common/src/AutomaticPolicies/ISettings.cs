namespace Miletia.Common.AutomaticPolicies
{
    /// <summary>
    /// Settings of a policy trigger or action, stored with the recipe; callers test the concrete type.
    /// </summary>
    public interface ISettings
    {
    }
}
