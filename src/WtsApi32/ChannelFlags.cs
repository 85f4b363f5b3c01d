/*
 * Only equals First|Last and Middle is zero, so a chunk's position is found by masking with Only
 * and comparing the result.
 */
using System;

namespace EvnoRix.WtsApi32
{
    [Flags]
    public enum ChannelFlags : int
    {
        First   = 0x01,
        Last    = 0x02,
        Only    = 0x03,
        Middle  = 0x00,
        Fail    = 0x100,
        ShowProtocol  = 0x10,
        // not documented on msdn
        Suspend = 0x20,
        Resume  = 0x40
    }
}
