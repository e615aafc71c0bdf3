/*
 * Write-filter record of the EWF kind, adding an EwfType value to the common write-filter fields.
 */
namespace Miletia.Manager.Common.Domain.Config
{
    using System;
    using Miletia.Common.Models.WriteFilter;

    [Serializable]
    public class WriteFilterEwfPoco : WriteFilterPoco
    {
        /// <summary>
        /// Ewf Type 
        /// </summary>
        public virtual EwfType EwfType { get; set; }
    }
}
