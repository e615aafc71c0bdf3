/*
 * Compares command responses by Date alone, so sorting with it puts the earliest first.
 */
using System.Collections.Generic;

namespace Miletia.Common.Command
{
    public class CommandResponseComparer : IComparer<CommandResponse>
    {
        public int Compare(CommandResponse x, CommandResponse y)
        {
            return x.Date.CompareTo(y.Date);
        }
    }
}
