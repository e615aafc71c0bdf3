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
        Enable
    }
}
