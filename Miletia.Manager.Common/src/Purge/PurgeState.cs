/*
 * Two enums give purge incidents and purge tasks named states with fixed integer values.
 */
using System;

namespace Miletia.Manager.Common.Purge
{
    public enum PurgeIncidentState
    {
        Perf =0 ,  Low = 1, Medium = 2, High = 3, Deleted = 4, LiveData= 5, Ack = 6

    }

    public enum PurgetaskState
    {
        /// <summary>
        /// Ack is 7 here but 6 in the incident enum.
        /// </summary>
        Hidden  = 0,Completed= 1, Unpersisted= 2, Failed= 3, PartialFailed= 4, Stopped= 5, Obsolete= 6, Ack= 7

    }
}
