/*
 * Holds the locationMode setting name as a constant that is compiled into each caller.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    public static class PolicySettingsName
    {
        public const string LOCATION_MODE = "locationMode";
    }
}
