/*
 * Lists iframe features as bit flags, each a power of two, so values can be combined with |.
 * StringEnumConverter writes a combination as comma-separated EnumMember strings.
 */
using System;
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Miletia.AndroidDevicesManagement.gapi.models.webtokens
{
    [JsonConverter(typeof(StringEnumConverter))]
    [Flags]
    public enum IframeFeatures
    {
        /// <summary>
        /// Zero writes FEATURE_UNSPECIFIED. PlaySearch | WebApps is 1 + 4 = 5 and writes
        /// PLAY_SEARCH, WEB_APPS.
        /// </summary>
        [EnumMember(Value = "FEATURE_UNSPECIFIED")]
        None = 0,
        [EnumMember(Value = "PLAY_SEARCH")]
        PlaySearch = 1,
        [EnumMember(Value = "PRIVATE_APPS")]
        PrivateApps = 2,
        [EnumMember(Value = "WEB_APPS")]
        WebApps = 4,
        [EnumMember(Value = "STORE_BUILDER")]
        StoreBuilder = 8,
        [EnumMember(Value = "MANAGED_CONFIGURATIONS")]
        ManagedConfigurations = 16,
        [EnumMember(Value = "ZERO_TOUCH_CUSTOMER_MANAGEMENT")]
        ZeroTouchCustomerManagement = 32
    }
}
