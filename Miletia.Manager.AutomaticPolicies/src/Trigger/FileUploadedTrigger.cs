/*
 * File-upload events always pass IsRunNeeded, which ignores the transaction and the data. RunOnce
 * returns null, so a recipe with this trigger gets no one-off run data.
 */
using System;
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.AutomaticPolicies.TriggersData;
using Miletia.Common.Update;
using Miletia.Dao;

namespace Miletia.Manager.AutomaticPolicies.Trigger
{
    [Serializable]
    public class FileUploadedTrigger : ITriggerSettings<FileUploadedTriggerData>
    {
        public bool IsRunNeeded(DaoTransaction transaction, ref FileUploadedTriggerData triggerResult)
        {
            return true;
        }

        public FileUploadedTriggerData RunOnce(DaoTransaction transaction, int recipeId)
        {
            return null;
        }
    }
}
