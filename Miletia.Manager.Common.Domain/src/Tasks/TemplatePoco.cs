/*
 * A reusable task definition granted to manual groups. It adds a category, description, creation
 * date, the date and publisher of its last publication, and stored counts of published, failed and
 * finished runs, monitoring rules and automatic policies.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.Tasks
{
    [Serializable]
    public class TemplatePoco : TaskPoco, IGrantable
    {
        public virtual CategoryPoco Category { get; set; }
        public virtual string Description { get; set; }
        public virtual DateTime DateCreated { get; set; }
        public virtual DateTime LastPublicationDate { get; set; }
        public virtual int LastPublisherId { get; set; }
        public virtual PublisherType LastPublisherType { get; set; }
        public virtual IList<GroupManual> GroupsGranted { get; set; }
        public virtual int Published { get; set; }
        public virtual int Failed { get; set; }
        public virtual int Finished { get; set; }
        public virtual int NbMonitoringRules { get; set; }
        public virtual int NbAutomaticPolicy { get; set; }

        #region #region Ctor

        /// <summary>
        /// TaskPoco's constructor runs first, so a new template also starts with empty Commands and
        /// AssignedAgents lists.
        /// </summary>
        public TemplatePoco()
        {
            GroupsGranted = new List<GroupManual>();
        }

        #endregion
    }
}
