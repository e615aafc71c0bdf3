using System;
using Microsoft.Win32;
using Miletia.Adapter.Windows.DeviceConfiguration;
using Miletia.Common.Models.DeviceConfiguration;
using Xunit;

namespace Miletia.Adapters.Windows.Tests
{
    public class DeviceConfigurationAdapterTests
    {
        [Fact]
        public void MouseSettingsBecomeTheUserHiveValuesAndKeepTheOtherPreferences()
        {
            var path = @"Software\Miletia.Tests\" + Guid.NewGuid();
            try
            {
                using (var user = Registry.CurrentUser.CreateSubKey(path))
                {
                    using (var desktop = user.CreateSubKey(@"Control Panel\Desktop"))
                        desktop.SetValue("UserPreferencesMask", new byte[] { 0x9E, 0x1E, 0x07, 0x80, 0x12, 0, 0, 0 }, RegistryValueKind.Binary);

                    DeviceConfigurationAdapter.SetMouse(user, new ConfigurationMouseModel { RightHand = false, DblClickSpeed = 400, CursorSpeed = 15, CursorShadow = true, HideCursorWhenTyping = false });

                    using (var mouse = user.OpenSubKey(@"Control Panel\Mouse"))
                    {
                        Assert.Equal("1", mouse.GetValue("SwapMouseButtons"));
                        Assert.Equal("400", mouse.GetValue("DoubleClickSpeed"));
                        Assert.Equal("15", mouse.GetValue("MouseSensitivity"));
                    }
                    using (var desktop = user.OpenSubKey(@"Control Panel\Desktop"))
                        Assert.Equal(new byte[] { 0x9E, 0x3E, 0x06, 0x80, 0x12, 0, 0, 0 }, desktop.GetValue("UserPreferencesMask"));
                    var read = DeviceConfigurationAdapter.GetMouse(user);
                    Assert.True(read.CursorShadow && !read.HideCursorWhenTyping && !read.RightHand);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(path, false);
            }
        }
    }
}
