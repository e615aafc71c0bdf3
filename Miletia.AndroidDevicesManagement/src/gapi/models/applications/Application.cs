using Newtonsoft.Json;
using System.Collections.Generic;

namespace Miletia.AndroidDevicesManagement.gapi.models.applications
{
    /// <summary>
    /// App catalogue entry returned by ApplicationsConnector.Get. Name has the form
    /// enterprises/{id}/applications/{package}. UpdateTime is kept as a string of epoch
    /// milliseconds, where "0" means the app was never updated, so it must be parsed before being
    /// used as a time. Localized fields follow the languageCode passed to Get. Any list may be null
    /// when the service omits it. For AvailableCountries, null means the app is visible nowhere and
    /// "*" means it is visible everywhere. MinAndroidSdkVersion defaults to 0 when missing.
    /// AppVersions holds at most the current version. DefaultValue in ManagedProperty is an untyped
    /// object because its JSON shape depends on the property type.
    /// </summary>
    [System.Serializable]
    public class Application
    {
        /// <summary>
        /// The name of the application in the form enterprises/{enterpriseId}/applications/{packageName}.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The title of the application. Localized.
        /// </summary>
        [JsonProperty(PropertyName = "title")]
        public string Title { get; set; }

        /// <summary>
        /// The permissions required by the app.
        /// </summary>
        [JsonProperty(PropertyName = "permissions")]
        public List<ApplicationPermission> Permissions { get; set; }

        /// <summary>
        /// The set of managed properties available to be pre-configured for the application.
        /// </summary>
        [JsonProperty(PropertyName = "managedProperties")]
        public List<ManagedProperty> ManagedProperties { get; set; }

        /// <summary>
        /// A link to an image that can be used as an icon for the application.
        /// </summary>
        [JsonProperty(PropertyName = "iconUrl")]
        public string IconUrl { get; set; }

        /// <summary>
        /// A link to a smaller image that can be used as an icon for the application.
        /// </summary>
        [JsonProperty(PropertyName = "smallIconUrl")]
        public string SmallIconUrl { get; set; }

        /// <summary>
        /// Lists all the tracks available for the application.
        /// </summary>
        [JsonProperty(PropertyName = "appTracks")]
        public List<AppTrackInfo> AppTracks { get; set; }

        /// <summary>
        /// The name of the authors of the application.
        /// </summary>
        [JsonProperty(PropertyName = "author")]
        public string Author { get; set; }

        /// <summary>
        /// A link to the Play Store page of the application.
        /// </summary>
        [JsonProperty(PropertyName = "playStoreUrl")]
        public string PlayStoreUrl { get; set; }

        /// <summary>
        /// How the app was made available to the enterprise.
        /// </summary>
        [JsonProperty(PropertyName = "distributionChannel")]
        public string DistributionChannel { get; set; }

        /// <summary>
        /// Whether this app is free, or contains in-app purchases.
        /// </summary>
        [JsonProperty(PropertyName = "appPricing")]
        public string AppPricing { get; set; }

        /// <summary>
        /// The localized application description, if available.
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Screenshot URLs for the application, in either PNG or JPEG format. The images
        /// are square, and at most 512px by 512px.
        /// </summary>
        [JsonProperty(PropertyName = "screenshotUrls")]
        public List<string> ScreenshotUrls { get; set; }

        /// <summary>
        /// The app category (e.g. GAME_ACTION) that this app is categorized as.
        /// </summary>
        [JsonProperty(PropertyName = "category")]
        public string Category { get; set; }

        /// <summary>
        /// A note that describes the changes from the most recent version of this app. This
        /// field will be empty if there was no update since the app was first published.
        /// </summary>
        [JsonProperty(PropertyName = "recentChanges")]
        public string RecentChanges { get; set; }

        /// <summary>
        /// The minimum Android SDK necessary to run the app.
        /// </summary>
        [JsonProperty(PropertyName = "minAndroidSdkVersion")]
        public int MinAndroidSdkVersion { get; set; }

        /// <summary>
        /// The content rating for this app.
        /// </summary>
        [JsonProperty(PropertyName = "contentRating")]
        public string ContentRating { get; set; }

        /// <summary>
        /// The time when the app was last updated, in milliseconds since the epoch. 0 indicates
        /// the app has not updated, or appVersion wasn't populated when this app was first
        /// published.
        /// </summary>
        [JsonProperty(PropertyName = "updateTime")]
        public string UpdateTime { get; set; }

        /// <summary>
        /// A list of countryCodes the app is visible in. Null indicates the content will not
        /// be show to any user. A '*' indicates the content will be visible in all countries.
        /// </summary>
        [JsonProperty(PropertyName = "availableCountries")]
        public List<string> AvailableCountries { get; set; }

        /// <summary>
        /// Localized text strings for the application.
        /// </summary>
        [JsonProperty(PropertyName = "features")]
        public List<string> Features { get; set; }

        /// <summary>
        /// Versions of an app that are available to the user. This can currently only hold
        /// a single value, holding the current version.
        /// </summary>
        [JsonProperty(PropertyName = "appVersions")]
        public List<AppVersion> AppVersions { get; set; }

        /// <summary>
        /// The localized promotional description, if available.
        /// </summary>
        [JsonProperty(PropertyName = "fullDescription")]
        public string FullDescription { get; set; }
    }
}
