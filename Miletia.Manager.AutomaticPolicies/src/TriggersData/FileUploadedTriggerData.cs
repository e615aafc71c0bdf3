/*
 * Carries an uploaded file with a recipe id and Hidden flag. Its trigger kind is always
 * FileUploaded, fixed by a getter-only property, so it cannot be set or serialized.
 */
using Miletia.Common.AutomaticPolicies;
using Miletia.Manager.Common.Domain.File;
using System;

namespace Miletia.Manager.AutomaticPolicies.TriggersData
{
    [Serializable]
    public class FileUploadedTriggerData : IFileTriggerData
    {
        #region Public Properties

        public FileBasePoco File { get; set; }
        public int RecipeId { get; set; }
        public bool Hidden { get; set; }

        public TriggerType TriggerType
        {
            get { return TriggerType.FileUploaded; }
        }

        #endregion
    }
}
