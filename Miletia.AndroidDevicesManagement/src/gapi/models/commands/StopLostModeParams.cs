/*
 * An empty params object, which Newtonsoft serializes as {} for stop-lost-mode commands.
 */
namespace Miletia.AndroidDevicesManagement.gapi.models.commands
{
    [System.Serializable]
    public class StopLostModeParams
    {
    }
}
