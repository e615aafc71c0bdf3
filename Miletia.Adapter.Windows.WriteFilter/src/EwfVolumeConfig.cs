using Miletia.Common.Models.WriteFilter;

namespace Miletia.Adapter.Windows.WriteFilter
{
    /// <summary>
    /// EWF_VOLUME_CONFIG as EwfMgrGetProtectedVolumeConfig returns it; the field order must stay
    /// Type, State, BootCommand.
    /// </summary>
    internal struct EwfVolumeConfig
    {
        public EwfType Type;

        public EwfState State;

        public EwfCmd BootCommand;
    }

    /// <summary>
    /// EWF_STATE: 0 means enabled.
    /// </summary>
    internal enum EwfState
    {
        On = 0,
        Off = 1
    }

    /// <summary>
    /// EWF_CMD: the command that runs at the next boot.
    /// </summary>
    internal enum EwfCmd
    {
        BootCmdNone = 0,
        BootCmdEnable = 1,
        BootCmdDisable = 2,
        BootCmdSetLevel = 3,
        BootCmdCommit = 4,
        BootCmdCommitAndDisable = 5
    }
}
