/*
 * Writes dataLength bytes to an open channel. VirtualChannelWriteRequest always passes zero for
 * userData.
 */
using System;

namespace EvnoRix.WtsApi32
{
    public delegate ChannelReturnCodes VirtualChannelWriteDelegate(int openHandle, byte[] data, uint dataLength, IntPtr userData);
}
