/*
 * Two IDiff shapes: a value before and after a change, and the arrays of items added and removed.
 */
namespace Miletia.Manager.Common.Models.Identity
{
    public class ContentDiff<T> : IDiff
    {
        public T PreviousContent { get; set; }
        public T CurrentContent { get; set; }
    }

    public class AddRemoveDiff<T> : IDiff
    {
        public T[] Added { get; set; }
        public T[] Removed { get; set; }
   }
}
