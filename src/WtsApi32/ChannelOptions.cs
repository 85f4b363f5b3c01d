/*
 * Option bits for a ChannelDef entry. Each member is a distinct bit in the high byte range of the
 * uint, so options combine with OR, for example an encryption flag together with a priority flag.
 */
using System;

namespace EvnoRix.WtsApi32
{
    [Flags]
    public enum ChannelOptions : uint
    {
        // not documented on msdn
        Initialized  = 0x80000000,
        EncryptRDP = 0x40000000,
        EncryptSC = 0x20000000,
        EncryptCS = 0x10000000,
        PriorityHigh = 0x08000000,
        PriorityMedium = 0x04000000,
        PriorityLow = 0x02000000,
        // not documented on msdn
        CompressRDP = 0x00800000,
        Compress = 0x00400000,
        ShowProtocol = 0x00200000,

    }
}
