namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// Action on FBWF.
    /// </summary>
    public enum WriteFilterFBWFActions
    {
        Enable,
        EnableWriteFilter,
        DisableWriteFilter,
        IsFilterEnable,
        AddExclusions,
        DeleteExclusions,
        RemoveExclusions,
        ReplaceExclusions,
        Exclusions,
        CommitFile,
        RestoreFile,
        SetCacheSize,
        ChangeCacheFilesSize,
        Alert
    }
}
