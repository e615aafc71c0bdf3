using System;

namespace Miletia.Common.Models.Common
{
    /// <summary>
    /// Values keep declaration order; Enable comes after GetAllWriteFiltersInstalled.
    /// </summary>
    [Serializable]
    public enum WriteFilterActions
    {
        CurrentState,
        Disable,
        GetAllWriteFiltersInstalled,
        Enable,

        // Names the write filter adapters use to ask for the installed filters; same value.
        GetAvailable = GetAllWriteFiltersInstalled,
        GetWriteFilterInfo = GetAllWriteFiltersInstalled
    }
}
