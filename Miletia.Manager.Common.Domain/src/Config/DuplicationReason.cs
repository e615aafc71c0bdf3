/*
 * Bit flags for why an agent is seen as a duplicate, so reasons combine in one value. Each named
 * reason is a distinct power of two, and None, Undefined and NoDuplication are all zero. For
 * example, SameDevice | HostName is 1026.
 */
using System;

namespace Miletia.Manager.Common.Domain.Config
{
    [Flags]
    public enum DuplicationReason
    {
        /// <summary>
        /// Because None is zero, HasFlag(None) is true for every value, so test for no reason by
        /// comparing with None.
        /// </summary>
        None = 0,
        Generalized = 1,
        SameDevice = 2,
        NewDevice = 4,
        NetworkCardAdded = 8,
        NetworkCardRemoved = 16,
        Unknown = 32,
        // Flags used by callers: "no reason" keeps 0, other reasons follow as new flags.
        Undefined = None,
        NoDuplication = None,
        MacAddress = 64,
        MacAddresses = 128,
        HasMoreMacAddress = 256,
        HasLessMacAddress = 512,
        HostName = 1024,
        Failed = 2048,
        Identical = 4096,
        AgentDuplicate = 8192,
        ClientIntegrityDuplicate = 16384,
        HardwareDuplicate = 32768,
        HostNameDoesNotMatch = 65536,
        MacAddressDoesNotMatch = 131072,
        GeneratedHashIByte33_32_21 = 262144
    }
}
