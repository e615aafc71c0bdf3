using System.Collections.Generic;
using Miletia.Manager.Common.Conformity;

namespace Miletia.Web.Manager.Models.Conformity
{
    /// <summary>
    /// A category of a compliance tab and its properties.
    /// </summary>
    public class ConformityPropertyCategory
    {
        public string Name { get; set; }

        public IList<ConformityPropertyCategoryItem> ListOfItems { get; set; }
    }
}
