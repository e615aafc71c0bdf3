using WUApiLib;

namespace Miletia.PatchManagement
{
    /// <summary>
    /// Hands the updates a Windows Update search found to the caller of the search.
    /// </summary>
    internal delegate void SearchCompleteHandler(IUpdateCollection updates);
}
