using System.Collections.Generic;

namespace Miletia.Common.Utils.PackageDeployment
{
    /// <summary>
    /// The deployment description a package carries in its info.txt (JSON): where to extract it,
    /// the scripts to run from it, and the device requirements. The requirement tables map a
    /// TargetOS / TargetOsArchitecture / FlashDriveStorage name to "true"/"1" when required.
    /// </summary>
    public class PackageDeployement
    {
        public TargetDirectory TargetDirectory { get; set; }
        public string SourceDirectoryPath { get; set; }
        public string PreInstallerFile { get; set; }
        public string FileToRunPath { get; set; }
        public string Parameters { get; set; }
        public string ValidationScriptPath { get; set; }
        public bool IsServiceSession { get; set; }

        /// <summary>
        /// Minutes allowed to the main file.
        /// </summary>
        public int TimeOut { get; set; }
        public bool Reboot { get; set; }
        public bool RebootWarn { get; set; }
        public Dictionary<object, string> TargetOSCheck { get; set; }
        public Dictionary<object, string> TargetOSArchitecture { get; set; }
        public Dictionary<object, string> FlashDriveStorage { get; set; }

        /// <summary>
        /// Drive letters as numbers: 0 is A, 2 is C.
        /// </summary>
        public int DiskDrive { get; set; }
        public int RamDrive { get; set; }

        /// <summary>
        /// Free space required, in MiB; 0 or less means none.
        /// </summary>
        public long FreeSpace { get; set; }
        public long FreeRamSpace { get; set; }
    }

    /// <summary>
    /// Extraction folder of a package: the temp folder or TargetDir, created when allowed, and
    /// what is removed after the scripts ran.
    /// </summary>
    public class TargetDirectory
    {
        public bool UseTemp { get; set; }
        public string TargetDir { get; set; }
        public bool createDirectory { get; set; }
        public bool EnableClearance { get; set; }
        public bool RemoveContentAndDir { get; set; }
    }

    public enum TargetOS
    {
        Windows7,
        Windows8,
        Windows10,
        Windows11,
        PosReady7,
        WindowsEmbeddedStandard7,
        WindowsEmbeddedStandard8,
        WindowsEmbeddedStandard2009,
        WindowsEmbeddedIndustry8
    }

    public enum TargetOsArchitecture
    {
        _32,
        _64,
        Any
    }

    /// <summary>
    /// Minimum capacity of the target drive.
    /// </summary>
    public enum FlashDriveStorage
    {
        Gb2,
        Gb4,
        Gb8,
        Gb16,
        Gb32,
        Gb64,
        Any
    }
}
