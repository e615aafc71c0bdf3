/*
 * Model for starting lost mode, holding a lost message, a phone number and an email address.
 */
namespace Miletia.AndroidDevicesManagement.Manager.Models;

using System;

[Serializable]
public class StartLostModeAndroidModel : AndroidModel
{
    public string LostMessage { get; set; }
    public string PhoneNumber { get; set; }
    public string EmailAddress { get; set; }
}
