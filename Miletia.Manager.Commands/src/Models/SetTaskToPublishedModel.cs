/*
 * Obsolete payload with a TaskId; its Obsolete error flag is true, so referencing it is reported
 * as a compile error instead of a warning.
 */
using System;
using Miletia.Common.Models;

namespace Miletia.Manager.Commands.Models
{
    /// <summary>
    /// This model should not be used anymore
    /// </summary>
    [Serializable]
    [Obsolete("This model should not be used anymore", true)]
    public class SetTaskToPublishedModel : IModelCommand
    {
        public int MessageNumber { get; set; }
        public string[] MessageParams { get; set; }
        public string Message { get; set; }
        public int TaskId { get; set; }
    }
}
