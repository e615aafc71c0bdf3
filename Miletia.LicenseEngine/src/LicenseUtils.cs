/*
 * Static helpers for licensing: the running version, device-usage counts through the agent
 * identity repository, expiry and content hashing for license data, and a scan of network adapters
 * that records each MAC address with a physical or virtual classification. Adapter properties are
 * read through a wrapper that turns missing objects and read errors into null, and the scan skips
 * any adapter that lacks a MAC address, a physical flag or a device id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Miletia.Common.Logging;
using Miletia.Common.Utils.Converters;
using Miletia.Dao;
using Miletia.Dao.Models.Licenses;
using Miletia.Dao.Repository.Identity;
using Miletia.LicenseEngine.Models;
using Miletia.Manager.Common.Domain.WebManager;

namespace Miletia.LicenseEngine
{
    public static class LicenseUtils
    {
        #region Public Members
        /// <summary>
        /// Computed once, at type initialization, from the assembly that GetCallingAssembly
        /// reports, and shared by every caller.
        /// </summary>
        public static readonly Version ManagerVersion = InitManagerVersion();


        private static Version InitManagerVersion()
        {
            return Assembly.GetCallingAssembly().GetName().Version;
        }

        #endregion

        #region Private Members

        public static LicenseUsage GetLicenseUsage(DaoFactory daoFactory, DaoTransaction daoTransaction)
        {
            return daoFactory.CreateDaoAgentIdentity(daoTransaction).GetLicenseUsage();
        }

        /// <summary>
        /// Variant scoped to a user that can exclude Android agents; the data context is disposed
        /// as soon as the count is read.
        /// </summary>
        public static LicenseUsage GetLicenseUsage(UserPoco userPoco, bool excludeAndroidAgents, DaoFactory daoFactory = null, DaoTransaction daoTransaction = null)
        {
            using (var daoContext = DaoContext.Create(daoFactory, daoTransaction))
            {
                return daoContext.Create<DaoAgentIdentity>().GetLicenseUsage(userPoco, excludeAndroidAgents);
            }
        }

        /// <summary>
        /// Only a Registered license dated before today counts as expired: an expiration date of
        /// yesterday gives true, today gives false, and null or any other level gives false.
        /// </summary>
        public static bool IsExpired(this LicenseInfo license)
        {
            return license != null && license.RegistrationLevel == RegistrationLevel.Registered && license.ExpirationDate < DateTime.Today;
        }

        /// <summary>
        /// Serializes the license to JSON with the Version converter, encodes it as UTF-8, hashes
        /// it with MD5 and returns Base64, so equal serialized content gives equal hashes.
        /// </summary>
        public static string GetHashInfo(this LicenseInfo licenseInfo)
        {
            string hash = null;
            string jsonLicence = JsonConvert.SerializeObject(licenseInfo, Converters.Version);
            var byteCode = Encoding.UTF8.GetBytes(jsonLicence);
            using (var md5 = MD5.Create())
            {
                hash = Convert.ToBase64String(md5.ComputeHash(byteCode));
            }
            return hash;
        }

        #region MAC Addresses

        /// <summary>
        /// Returns null for a null object, an empty name or a property read that throws, logging
        /// the last case, so callers only need to test for null.
        /// </summary>
        private static object GetWMIProperty(ManagementObject mo, string propertyName)
        {
            object result = null;

            if (mo != null && !string.IsNullOrEmpty(propertyName))
            {
                try
                {
                    result = mo[propertyName];
                }
                catch (Exception e)
                {
                    Logger.GetLogger().Error(@"Impossible to get property {0} from WMI object : {1}", propertyName, e.Message);
                }
            }

            return result;
        }

        public static IList<MacAddressInfo> GetMacAddresses()
        {
            IList<MacAddressInfo> macAddresses = new List<MacAddressInfo>();

            // The WMI query is limited to adapters that report a MAC address.
            ManagementObjectSearcher query1 = new ManagementObjectSearcher(@"SELECT * FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL");

            foreach (ManagementObject adapter in query1.Get())
            {
                object mac = GetWMIProperty(adapter, @"MACAddress");
                object physicalAdapter = GetWMIProperty(adapter, @"PhysicalAdapter");
                object deviceId = GetWMIProperty(adapter, @"PNPDeviceID");

                // Windows 2000 and Windows XP (32-bit) do not have a PhysicalAdapter property
                // on Win32_NetworkAdapter.
                if (physicalAdapter == null && Environment.OSVersion.Version.Major == 5)
                    physicalAdapter = true;

                // An adapter missing any of the three values is dropped entirely.
                if (mac != null && physicalAdapter != null && deviceId != null)
                {
                    var macAddressInfo = new MacAddressInfo
                    {
                        MacAddress = mac.ToString(),
                        DeviceId = deviceId.ToString()
                    };

                    // An adapter counts as physical only when the flag is a boolean true and the
                    // device id does not start with ROOT, { or COMPOSITEBUS; a non-boolean flag
                    // falls to Virtual, and the match is case-sensitive.
                    if (physicalAdapter is bool && (bool)physicalAdapter && !System.Text.RegularExpressions.Regex.IsMatch(macAddressInfo.DeviceId, @"^(ROOT|{|COMPOSITEBUS)"))
                    {
                        macAddressInfo.Type = MacAddressType.Physical;
                        // Adds a bus flag to Physical: an id starting with PCI gives Physical plus
                        // PCI, one starting with USB or SD gives Physical plus USB, and any other
                        // prefix leaves only Physical.
                        if (System.Text.RegularExpressions.Regex.IsMatch(macAddressInfo.DeviceId, @"^(PCI)"))
                            macAddressInfo.Type |= MacAddressType.PCI;
                        else if (System.Text.RegularExpressions.Regex.IsMatch(macAddressInfo.DeviceId, @"^(USB|SD)"))
                            macAddressInfo.Type |= MacAddressType.USB;
                    }
                    else
                    {
                        macAddressInfo.Type = MacAddressType.Virtual;
                    }

                    macAddresses.Add(macAddressInfo);
                }
            }

            return macAddresses;
        }

        #endregion

        #endregion
    }
}
