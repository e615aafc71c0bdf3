/*
 * Value sets for NTP header fields: leap indicator, association mode and stratum class. The client
 * accepts only Server mode replies.
 */
namespace Miletia.Toolkit.Time.Models
{
    public enum NtpLeapIndicator
    {
        NoWarning,
        LastMinute61,
        LastMinute59,
        Alarm
    }

    public enum NtpMode : byte
    {
        Unknown,
        SymmetricActive,
        SymmetricPassive,
        Client,
        Server,
        Broadcast
    }

    public enum NtpStratum
    {
        Unspecified,
        PrimaryReference,
        SecondaryReference,
        Reserved
    }
}
