/*
 * Per-channel callback that receives events and data chunks, with the total length and the chunk's
 * position flags.
 */
using System;

namespace EvnoRix.WtsApi32
{
    public delegate void ChannelOpenEventDelegate(int openHandle, ChannelEvents Event, IntPtr data, int dataLength, uint totalLength, ChannelFlags dataFlags);
}
