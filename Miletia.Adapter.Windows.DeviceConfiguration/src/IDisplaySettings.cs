using Miletia.Common.Models.DeviceConfiguration;

namespace Miletia.Adapter.Windows.DeviceConfiguration
{
    public interface IDisplaySettings
    {
        /// <summary>
        /// True when the last ChangeDisplayMode was applied.
        /// </summary>
        bool Success { get; }

        void ChangeDisplayMode(DisplayMode displayMode);
    }
}
