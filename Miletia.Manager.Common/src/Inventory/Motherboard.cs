/*
 * Serializable Hardware subtype that adds no members of its own.
 */
using System;

namespace Miletia.Manager.Common.Inventory
{
    [Serializable]
    public class Motherboard : Hardware
    {
    }
}
