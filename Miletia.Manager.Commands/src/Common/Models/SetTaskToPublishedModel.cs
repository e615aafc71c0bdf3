/*
 * Obsolete, warning-level payload with a TaskId; unlike SetTaskToObsoleteModel it has no
 * PersistantCmd property.
 */
using System;

namespace Miletia.Common.Models
{
    [Serializable]
    [Obsolete("This model should not be used anymore", false)]
    public class SetTaskToPublishedModel : IModelCommand
	{
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public int TaskId { get; set; }
	}
}
