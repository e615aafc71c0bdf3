namespace Miletia.Web.Manager.Models.Library
{
    /// <summary>
    /// A task template category; id 0 is the default "no category".
    /// </summary>
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int NbTaskTemplates { get; set; }
    }
}
