namespace Miletia.Common.Models.ApplicationConfiguration
{
    /// <summary>
    /// Numbers are explicit, so stored values survive reordering.
    /// </summary>
    public enum ScriptType
    {
        DosBatch = 0,
        Powershell = 1,
        Command = 2,
        ExecutableFile = 3,
        Bash = 4,
        VisualBasic = 5,
        WindowsBatch = 6,
        Python = 7
    }
}
