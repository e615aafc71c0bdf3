/*
 * Model for resetting a password: the new password plus flags for required entry, credential on
 * boot and locking after the reset.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Models;

using System;

[Serializable]
public class ResetPasswordAndroidModel : AndroidModel
{
    public string Password { get; set; }
    public bool RequireEntry { get; set; }
    public bool AskCredentialOnBoot { get; set; }
    public bool LockDeviceAfterReset { get; set; }
}
