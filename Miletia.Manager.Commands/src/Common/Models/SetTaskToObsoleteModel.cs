/*
 * Serializable, obsolete payload holding a TaskId and the shared message fields; using it yields a
 * compiler warning, not an error.
 */
using System;

namespace Miletia.Common.Models
{
    [Serializable]
    [Obsolete("This model should not be used anymore", false)]
    public class SetTaskToObsoleteModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public bool PersistantCmd { get; set; }

        public int TaskId { get; set; }
    }
}
