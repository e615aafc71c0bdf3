using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Miletia.Common;
using Miletia.Common.Commands.UserExperience;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.UserExperience;
using Miletia.Common.NativeModels;

namespace Miletia.Adapter.Windows.UserExperience
{
    /// <summary>
    /// Wallpaper and boot screen initialisation half of UserExperienceAdapter.
    /// </summary>
    public partial class UserExperienceAdapter
    {
        private const string DESKTOP_KEY = @"Control Panel\Desktop";
        private const string BOOT_SCREEN_PATH = @"c:\windows\Boot.bmp";

        /// <summary>
        /// WallpaperStyle registry values, in the order of WallpaperPos (Tile is style 0 with
        /// TileWallpaper 1).
        /// </summary>
        private static readonly string[] WALLPAPER_STYLES = { "0", "0", "2", "6", "10" };

        /// <summary>
        /// Without a model, returns the wallpaper of the first user that has one. With a model,
        /// downloads the image, writes it for every loaded user and applies it in each session.
        /// </summary>
        private IModel ChangeWallpaper(ConfigurationWallpaperModel model)
        {
            try
            {
                if (model == null)
                    return GetCurrentWallpaper();
                model.TargetPath = Path.Combine(string.IsNullOrEmpty(model.TargetPath) ? AgentService.AgentConfiguration.LocalFolderPath : model.TargetPath, model.Name);
                var download = AgentService.AdapterTransfer.DownloadFile(model);
                if (download is IModelError)
                    return download;
                foreach (var key in GetUserDesktopKeys())
                {
                    Registry.SetValue(key, "Wallpaper", model.TargetPath, RegistryValueKind.String);
                    Registry.SetValue(key, "WallpaperStyle", WALLPAPER_STYLES[(int)model.Position], RegistryValueKind.String);
                    Registry.SetValue(key, "TileWallpaper", model.Position == WallpaperPos.Tile ? "1" : "0", RegistryValueKind.String);
                }
                // The desktop only reloads its wallpaper from inside the user session, so the
                // SetWallpaper tool is started with the token of each session's explorer.
                var tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, OemConfiguration.Tools.SetWallpaperName);
                foreach (var explorer in Process.GetProcessesByName("explorer"))
                {
                    var token = explorer.GetToken();
                    try
                    {
                        WinApiUtils.StartProcessFromProcessToken(token, new ProcessStartInfo(tool));
                    }
                    finally
                    {
                        token.SafeCloseHandle();
                    }
                }
                return model;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return new ModelError { MessageNumber = 13635591, Message = "Error during change wallpaper" };
            }
        }

        private IModel GetCurrentWallpaper()
        {
            var model = new ConfigurationWallpaperModel();
            foreach (var key in GetUserDesktopKeys())
            {
                var path = Registry.GetValue(key, "Wallpaper", string.Empty) as string;
                if (string.IsNullOrEmpty(path))
                    continue;
                model.TargetPath = path;
                model.Name = Path.GetFileName(path);
                var style = Array.IndexOf(WALLPAPER_STYLES, Registry.GetValue(key, "WallpaperStyle", "0") as string, 2);
                model.Position = Registry.GetValue(key, "TileWallpaper", "0") as string == "1" ? WallpaperPos.Tile : style > 0 ? (WallpaperPos)style : WallpaperPos.Center;
                break;
            }
            return model;
        }

        /// <summary>
        /// Desktop keys of the loaded user hives (HKEY_USERS\S-1-5-21-*, without the Classes
        /// hives), as ScreenSaverConfiguration reads them.
        /// </summary>
        private static string[] GetUserDesktopKeys()
        {
            return Array.ConvertAll(Array.FindAll(Registry.Users.GetSubKeyNames(), sid => sid.StartsWith("S-1-5-21") && !sid.EndsWith("Classes")),
                                    sid => Path.Combine(Path.Combine(Registry.Users.Name, sid), DESKTOP_KEY));
        }

        /// <summary>
        /// Describes the boot screen in place, if ConfigurationBootScreen has written one.
        /// </summary>
        protected IModel InitializeBootScreen(ConfigurationBootScreenCommand command)
        {
            var model = new ConfigurationBootScreenModel();
            var file = new FileInfo(BOOT_SCREEN_PATH);
            if (file.Exists)
            {
                model.Name = file.Name;
                model.TargetPath = file.DirectoryName;
                model.Size = file.Length;
            }
            return model;
        }
    }
}
