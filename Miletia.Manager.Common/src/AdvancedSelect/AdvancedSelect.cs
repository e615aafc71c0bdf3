/*
 * Plain data for one select option: text, value, group, description, and disabled or
 * not-selectable flags.
 */
namespace Miletia.Manager.Common.AdvancedSelect
{
    public class AdvancedSelect
    {
        public string Description { get; set; }
        public bool Disabled { get; set; }
        public bool NotSelectable { get; set; }
        public string Group { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
