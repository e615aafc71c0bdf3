namespace Miletia.Common.Mqtt.PatchManagement
{
    /// <summary>
    /// Why the last search for updates failed: a localized message number and its parameters.
    /// Stored as JSON.
    /// </summary>
    public class UpdateCheckError
    {
        public int MessageNumber { get; set; }

        public string MessageParameters { get; set; }
    }
}
