using System;

namespace Miletia.Common.Models.PatchManagement
{
    /// <summary>
    /// Empty request; the agent answers with the same model as an acknowledgement.
    /// </summary>
    [Serializable()]
    public class CheckWindowsUpdatesModel : IModelCommand
    {
        public Int32 MessageNumber { get; set; }

        public String[] MessageParams { get; set; }

        public String Message { get; set; }
    }
}
