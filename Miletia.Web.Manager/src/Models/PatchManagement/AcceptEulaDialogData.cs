using System;

namespace Miletia.Web.Manager.Models.PatchManagement
{
    /// <summary>
    /// Data sent with the redirect to GetAcceptEulaDialog: the update whose licence terms are to be
    /// accepted.
    /// </summary>
    public class AcceptEulaDialogData
    {
        public Guid UpdateId { get; set; }
    }

    /// <summary>
    /// Data sent with the redirect to GetInstallationChoiceDialog.
    /// </summary>
    public class InstallationChoiceDialogData
    {
        public int SelectedUpdates { get; set; }
        public int DevicesTargeted { get; set; }
    }
}
