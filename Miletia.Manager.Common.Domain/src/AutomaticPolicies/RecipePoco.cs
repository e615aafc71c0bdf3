/*
 * Holds a recipe: one trigger setting, lists of condition and action settings, enabled and hidden
 * flags, dates, a run count, a name and a description. GroupsGranted, the manual groups it is
 * granted to, fulfils IGrantable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.AutomaticPolicies
{
    [Serializable]
    public class RecipePoco : Entity, IGrantable
    {
        public virtual bool Enable { get; set; }
        public virtual IList<TrigActSettingsPoco> ActionsSetting { get; set; }
        public virtual TrigActSettingsPoco TriggerSetting { get; set; }
        public virtual IList<TrigActSettingsPoco> ConditionSetting { get; set; }
        public virtual DateTime CreateDate { get; set; }
        public virtual DateTime? ModifiedDate { get; set; }
        public virtual IList<GroupManual> GroupsGranted { get; set; }
        public virtual bool Hidden { get; set; }
        public virtual DateTime LastRunningDate { get; set; }
        public virtual int TotalRunCount { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }

        public virtual TrigActSettingsPoco ActionSetting
        {
            // Gives the first entry of ActionsSetting, or null when that list is null or empty.
            get => ActionsSetting?.FirstOrDefault();
            // The setter discards any value, so writing ActionSetting leaves ActionsSetting
            // unchanged; actions change only through the list.
            protected set { }
        }

        /// <summary>
        /// A user's rights on a recipe, numbered as ManagerCommon.IsGranted gives them.
        /// </summary>
        public enum PrivilegesState
        {
            Refuse = -1,
            Confirm = 1
        }
    }
}
