/*
 * Script kinds with fixed numbers from 0 to 9, plus alias names that share those numbers.
 */
namespace Miletia.Common.Models.ApplicationConfiguration
{
    public enum ScriptType
    {
        /// <summary>
        /// The explicit values keep each number fixed if members are moved, and formatting an
        /// aliased value as text may print either name.
        /// </summary>
        DosBatch = 0,
        Powershell = 1,
        Command = 2,
        ExecutableFile = 3,
        Bash = 4,
        VisualBasic = 5,
        WindowsBatch = 6,
        Python = 7,
        Uninstall = 8,
        Unknown = 9,

        // Names the adapters use for the types above; same values.
        DosBatchScript = DosBatch,
        WindowsBatchScript = WindowsBatch,
        VBScript = VisualBasic,
        CMD = Command,
        ApplicationExe = ExecutableFile
    }
}
