/*
 * A file entry granted to manual groups; the constructor starts GroupsGranted as an empty list
 * instead of null.
 */
using System;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.File
{
    [Serializable]
    public class FileManagerPoco : FileBasePoco, IGrantable
    {
        public virtual IList<GroupManual> GroupsGranted { get; set; }

        public FileManagerPoco()
        {
            GroupsGranted = new List<GroupManual>();
        }
    }
}
