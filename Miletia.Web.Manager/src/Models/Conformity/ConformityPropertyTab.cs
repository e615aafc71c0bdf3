using System.Collections.Generic;
using Miletia.Common.Conformity;

namespace Miletia.Web.Manager.Models.Conformity
{
    /// <summary>
    /// One tab of the compliance page: the property categories of one kind.
    /// </summary>
    public class ConformityPropertyTab
    {
        public string Name { get; set; }

        public TypeOfConformityPropertyTab Category { get; set; }

        public IList<ConformityPropertyCategory> ListOfProperties { get; set; }
    }
}
