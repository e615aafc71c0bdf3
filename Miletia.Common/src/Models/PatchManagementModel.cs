/*
 * Abstract serializable base that gives patch management results the three IModelCommand message
 * fields, with no behavior of its own.
 */
using System;

namespace Miletia.Common.Models
{
    [Serializable]
    public abstract class PatchManagementModel : IModelCommand
    {
        #region Properties IModelCommand

        public int MessageNumber { get; set; }

        public string Message { get; set; }

        public string[] MessageParams { get; set; }

        #endregion
    }
}
