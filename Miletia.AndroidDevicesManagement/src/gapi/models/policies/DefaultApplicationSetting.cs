using Newtonsoft.Json;
using System;

namespace Miletia.AndroidDevicesManagement.gapi.models.policies
{
    /// <summary>
    /// Names the package to use as the default handler for one app type.
    /// </summary>
    [Serializable]
    public class DefaultApplicationSetting
    {
        /// The app type of the default app, such as SMS
        [JsonProperty(PropertyName = "appType")]
        public DefaultApplicationType AppType { get; set; }

        /// The package name of the app that is set as the default. Example: "com.android.sms"
        [JsonProperty(PropertyName = "packageName")]
        public string PackageName { get; set; }
    }
}
