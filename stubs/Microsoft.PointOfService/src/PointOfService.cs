// A plain stand-in for the POS for .NET SDK (Microsoft.PointOfService), which no registry serves.
// It has only the members PosManager calls. There is no device driver here: the devices are the
// ones listed in the XML file named by the MILETIA_POS_DEVICES environment variable (none when it
// is unset), e.g.
//   <PosDevices>
//     <Device name="Scanner1" claimable="true" health="Internal HCheck: OK">
//       <Statistics><UPOSStat>...</UPOSStat></Statistics>
//     </Device>
//   </PosDevices>
// Each device follows the open / claim / enable order of the SDK and fails with a
// PosControlException when a step is called out of order or the file marks it as unable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace Microsoft.PointOfService
{
    public enum ErrorCode { Success = 0, Closed = 101, Claimed = 102, NotClaimed = 103, Disabled = 105, Illegal = 106, Failure = 111 }

    public enum StatisticCategories { All, Manufacturer, Upos, Device }

    public enum HealthCheckLevel { Internal = 1, External = 2, Interactive = 3 }

    public class PosControlException : Exception
    {
        public PosControlException(string message, ErrorCode errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCode ErrorCode { get; }

        public int ErrorCodeExtended { get; }
    }

    public class DeviceInfo
    {
        internal DeviceInfo(XmlElement element)
        {
            Element = element;
        }

        internal XmlElement Element { get; }

        public string ServiceObjectName => Element.GetAttribute("name");
    }

    public class DeviceCollection : IEnumerable
    {
        private readonly List<DeviceInfo> devices = new List<DeviceInfo>();

        internal void Add(DeviceInfo device) => devices.Add(device);

        public int Count => devices.Count;

        public IEnumerator GetEnumerator() => devices.GetEnumerator();
    }

    public abstract class PosDevice
    {
    }

    public class PosCommon : PosDevice
    {
        private readonly XmlElement element;
        private bool open;
        private bool claimed;
        private bool enabled;

        internal PosCommon(XmlElement element)
        {
            this.element = element;
        }

        public string DeviceName => element.GetAttribute("name");

        public string CheckHealthText { get; private set; } = string.Empty;

        public bool DeviceEnabled
        {
            get => enabled;
            set
            {
                if (!claimed) throw new PosControlException("The device is not claimed", ErrorCode.NotClaimed);
                enabled = value;
            }
        }

        public void Open()
        {
            if (open) throw new PosControlException("The device is already open", ErrorCode.Illegal);
            open = true;
        }

        public void Close()
        {
            if (!open) throw new PosControlException("The device is not open", ErrorCode.Closed);
            open = claimed = enabled = false;
        }

        public void Claim(int timeout)
        {
            if (!open) throw new PosControlException("The device is not open", ErrorCode.Closed);
            if (element.GetAttribute("claimable") != "true") throw new PosControlException("The device is claimed by another application", ErrorCode.Claimed);
            claimed = true;
        }

        public string RetrieveStatistics(StatisticCategories statistics)
        {
            CheckEnabled();
            XmlElement stats = element["Statistics"];
            if (stats == null) throw new PosControlException("The device keeps no statistics", ErrorCode.Illegal);
            return stats.InnerXml;
        }

        public void CheckHealth(HealthCheckLevel level)
        {
            CheckEnabled();
            if (!element.HasAttribute("health")) throw new PosControlException("The health check failed", ErrorCode.Failure);
            CheckHealthText = element.GetAttribute("health");
        }

        private void CheckEnabled()
        {
            if (!open) throw new PosControlException("The device is not open", ErrorCode.Closed);
            if (!enabled) throw new PosControlException("The device is not enabled", ErrorCode.Disabled);
        }
    }

    public class PosExplorer
    {
        public DeviceCollection GetDevices()
        {
            DeviceCollection devices = new DeviceCollection();
            string file = Environment.GetEnvironmentVariable("MILETIA_POS_DEVICES");
            if (!string.IsNullOrEmpty(file))
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                document.Load(file);
                foreach (XmlElement device in document.DocumentElement.GetElementsByTagName("Device"))
                    devices.Add(new DeviceInfo(device));
            }
            return devices;
        }

        public PosDevice CreateInstance(DeviceInfo device) => new PosCommon(device.Element);
    }
}
