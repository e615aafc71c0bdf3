using System;

namespace Miletia.Manager.Common.Domain.Config
{
    /// <summary>
    /// Flags enum: reasons combine bitwise, for example SameDevice plus NetworkCardAdded gives 10.
    /// </summary>
    [Flags]
    public enum DuplicationReason
    {
        None = 0,
        Generalized = 1,
        SameDevice = 2,
        NewDevice = 4,
        NetworkCardAdded = 8,
        NetworkCardRemoved = 16,
        Unknown = 32
    }
}
