/*
 * Stores and reads a default shell value kept in "AutologonState.xml" inside a given folder, as an
 * Autologon object written by the shared Serializer. ChangeSavedShellValue replaces the file's
 * content. GetSavedShell reads it back, or returns a new Autologon when the file is absent or
 * reading fails.
 */
using System;
using System.IO;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Plugin;
using Miletia.Common.Serialization;
using Miletia.Common.Models.DeviceSecurity;

namespace Miletia.Adapter.Common.Utils
{
    public class ShellUtils
    {
        public static void ChangeSavedShellValue(string newShell, string folderOfParam)
        {
            // Only DefaultShell is set, so the saved object holds defaults for every other
            // Autologon member.
            var newAutologon = new Autologon(){DefaultShell = newShell};
            var saveFile = new FileInfo(Path.Combine(folderOfParam, "AutologonState.xml"));
            var data = Serializer.GetSerializer().Serialize(newAutologon);

            // FileMode.Create truncates an existing file, so the previous state is fully replaced.
            using (FileStream fileStream = new FileStream(saveFile.FullName, FileMode.Create))
            {
                fileStream.Write(data,0, data.Length);
                fileStream.Close();
            }

            Logger.GetLogger().Debug("New shell value saved in xml file is :{0}", newShell);
        }

        /// <summary>
        /// Any failure, such as a missing folder or a file that cannot be deserialized, is logged
        /// and a new Autologon is returned instead.
        /// </summary>
        public static Autologon GetSavedShell(string folderOfParam = "")
        {
            var defaultAutologon = new Autologon();
            try
            {
                var di = new DirectoryInfo(folderOfParam);
                FileInfo[] files = di.GetFiles();

                Logger.GetLogger().Debug("{0} File in miletia param folder", files.Length);

                if (files.Length != 0)
                {
                    foreach (FileInfo file in files)
                    {
                        Logger.GetLogger().Debug("{0} File in miletia param folder", file.FullName);
                        // The name comparison is exact and case-sensitive; the first match ends
                        // the scan.
                        if (file.Name == "AutologonState.xml")
                        {
                            Logger.GetLogger().Debug("Autologonstate.xml find");
                            using (var fsSource = new FileStream(file.FullName, FileMode.Open))
                            {
                                Logger.GetLogger().Debug("autologon deserialize");
                                defaultAutologon = (Autologon)Serializer.GetSerializer().DeSerialize(fsSource);
                            }

                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error(ex);
            }

            Logger.GetLogger().Debug("GetSavedShell() - Saved shell is :{0}", defaultAutologon.DefaultShell);

            return defaultAutologon;
        }
    }
}
