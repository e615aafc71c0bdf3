/*
 * Serializable type with no members, held in lists by Inventory.ApplicationsRunning.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class ApplicationRunning
    {
    }
}
