/*
 * Turns ProtectionStatus values into the text used for API output.
 */
namespace Miletia.Common.Models.Inventory
{
    public static class ProtectionStatusExtensions
    {
        public static string ToApiString(this ProtectionStatus status)
        {
            // The four known members map to fixed literals, so API text stays stable even if
            // members are renamed; any other value falls back to ToString, so an undefined
            // (ProtectionStatus)9 gives "9".
            switch (status)
            {
                case ProtectionStatus.None:
                    return "None";
                case ProtectionStatus.Off:
                    return "Off";
                case ProtectionStatus.On:
                    return "On";
                case ProtectionStatus.Unknown:
                    return "Unknown";
                default:
                    return status.ToString();
            }
        }
    }
}
