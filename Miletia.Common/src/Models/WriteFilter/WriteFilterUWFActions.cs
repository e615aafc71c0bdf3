namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// Action on UWF.
    /// </summary>
    public enum WriteFilterUWFActions
    {
        Enable,
        WFOn,
        WFOff,
        GetInfo,
        GetState,
        SetFilterState,
        SetType,
        SetOverlayType,
        SetCacheSize,
        ChangeCacheFilesSize,
        CacheManagment,
        AddExclusion,
        RemoveExclusion,
        AddExclusionPath,
        RemoveExclusionPath,
        AddExclusionReg,
        RemoveExclusionReg,
        ReplaceExclusions,
        EnableHorm,
        DisableHorm,
        ResetAndActivate,
        AskCache,
        AskMutex,
        AskPartition,
        AskVolume,
        Alert
    }
}
