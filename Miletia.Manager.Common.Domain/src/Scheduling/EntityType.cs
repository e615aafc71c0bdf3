/*
 * Kinds of scheduled entity; only Task (1) is named besides Unknown.
 */
using System;

namespace Miletia.Manager.Common.Domain.Scheduling
{
    [Serializable]
    public enum EntityType
    {
        Unknown = 0,
        Task = 1
    }
}
