using System;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Domain.PatchManagement.WindowsUpdate
{
    /// <summary>
    /// Texts of an update or category in one culture (two-letter language name).
    /// </summary>
    public class WindowsUpdateLocalizationPoco : Entity
    {
        public virtual Guid Identifier { get; set; }

        public virtual string Culture { get; set; }

        public virtual string Name { get; set; }

        public virtual string Title { get; set; }

        public virtual string Description { get; set; }

        public virtual string Eula { get; set; }

        public virtual string[] MoreInfoUrls { get; set; }
    }
}
