/*
 * Serializable base for the Android command models, holding a message number with parameters, a
 * message text and an optional duration.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Models;

using System;

[Serializable]
public abstract class AndroidModel : IAndroidModel
{
    #region Common

    public int MessageNumber { get; set; }
    public string[] MessageParams { get; set; }

    public string Message { get; set; }
    public TimeSpan? Duration { get; set; }

    #endregion
}
