/*
 * Holds the device-type strings that serve as Description attributes on OperatingSystemType. It
 * also has an extension method that reads those attributes back through reflection, so each enum
 * value yields its device-type text.
 */
using System.ComponentModel;
using System.Reflection;

namespace Miletia.Common.Agent
{
    public static class DeviceType
    {
        public const string DEVICE_TYPE_UNKNOWN = "unknown";
        public const string DEVICE_TYPE_WINDOWS = "windows";
        public const string DEVICE_TYPE_WINDOWS_VXL = "windows-vxl";
        public const string DEVICE_TYPE_WINDOWS_CHIPPC = "windows-chippc";
        public const string DEVICE_TYPE_LINUX_CHIPPC = "linux-chippc";
        public const string DEVICE_TYPE_LINUX = "linux";
        public const string DEVICE_TYPE_LINUX_VXL = "linux-vxl";
        public const string DEVICE_TYPE_MAC = "macos";

        public static string GetDescription(this OperatingSystemType os)
        {
            var type = os.GetType();
            // The field is looked up by the enum's name. An undefined value such as
            // (OperatingSystemType)42 has no matching member, so it falls through to the ToString
            // fallback and gives "42".
            var member = type.GetMember(os.ToString());

            if (member != null && member.Length > 0)
            {
                var attributes = member[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attributes != null && attributes.Length > 0)
                {
                    return ((DescriptionAttribute)attributes[0]).Description;
                }
            }

            // This is also reached for a defined member that has no Description attribute; such a
            // value is described by its member name.
            return os.ToString();
        }
    }
}
