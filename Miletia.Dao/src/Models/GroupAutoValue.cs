/*
 * Pairs an untyped Value with an integer Count.
 */
namespace Miletia.Dao.Models
{
    public class GroupAutoValue
    {
        public object Value { get; set; }
        public int Count { get; set; }
    }
}
