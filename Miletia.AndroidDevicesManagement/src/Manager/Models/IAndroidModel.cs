using System;
using Miletia.Common.Models;

namespace Miletia.AndroidDevicesManagement.Manager.Models
{
    /// <summary>
    /// Adds a nullable command duration to the shared model contracts.
    /// </summary>
    public interface IAndroidModel : IModelCommand, IModel
    {
        /// <summary>
        /// Duration of command being completed.
        /// </summary>
        TimeSpan? Duration { get; set; }
    }
}
