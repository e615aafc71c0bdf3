/*
 * Model for stopping lost mode; it adds nothing to AndroidModel's common fields.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Models;

using System;

[Serializable]
public class StopLostModeAndroidModel : AndroidModel
{
}
