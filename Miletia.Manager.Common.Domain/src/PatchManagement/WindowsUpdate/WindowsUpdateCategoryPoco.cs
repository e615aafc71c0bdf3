using System;
using Miletia.Common.PatchManagement.WindowsUpdate;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// A Windows update category; its texts are in WindowsUpdateLocalizationPoco.
    /// </summary>
    public class WindowsUpdateCategoryPoco : Entity
    {
        public virtual Guid Identifier { get; set; }

        public virtual CategoryType Type { get; set; }
    }
}
