namespace Miletia.Manager.Common.Models
{
    /// <summary>
    /// Information related to the group to which the rule belongs
    /// </summary>
    public class RuleEditionFilter
    {
        /// <summary>
        /// Identifier of group
        /// </summary>
        public virtual int GroupId { get; set; }
    }
}
