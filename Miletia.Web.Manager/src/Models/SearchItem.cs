namespace Miletia.Web.Manager.Models
{
    /// <summary>
    /// One entry of an autocomplete search list, in the shape the client widget reads.
    /// </summary>
    public class SearchItem
    {
        public int id { get; set; }
        public string label { get; set; }
        public string value { get; set; }
        public string group { get; set; }
    }
}
