namespace Miletia.Common.AutomaticPolicies
{
    /// <summary>
    /// Settings for a policy action that plays a template.
    /// </summary>
    public interface ITemplateActionSettings : ISettings
    {
        /// <summary>
        /// Gets or sets the template whose must be played
        /// </summary>
        int TemplateId { get; set; }

    }
}
