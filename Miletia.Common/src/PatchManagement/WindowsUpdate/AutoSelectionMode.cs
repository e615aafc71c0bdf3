/*
 * A serializable Windows Update auto-selection setting, numbered 0 to 3 starting at
 * LetWindowsUpdateDecide.
 */
using System;

namespace Miletia.Common.PatchManagement.WindowsUpdate
{
    [Serializable]
    public enum AutoSelectionMode
    {
        LetWindowsUpdateDecide = 0,
        AutoSelectIfDownloaded = 1,
        NeverAutoSelect = 2,
        AlwaysAutoSelect = 3
    }


}
