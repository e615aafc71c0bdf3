/*
 * Exposes the manual groups granted to an item; RecipePoco implements it.
 */
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Manager.Common.Domain.Common
{
    public interface IGrantable
    {
        IList<GroupManual> GroupsGranted { get; set; }
    }
}
