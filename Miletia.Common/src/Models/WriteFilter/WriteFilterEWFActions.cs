namespace Miletia.Common.Models.WriteFilter
{
    /// <summary>
    /// Action on EWF.
    /// </summary>
    public enum WriteFilterEWFActions
    {
        Enable,
        EWFEnable,
        EWFDisable,
        EWFCommit,
        EWFCommitAndDisable
    }
}
