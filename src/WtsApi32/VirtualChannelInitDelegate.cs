/*
 * Signature that initializes channels from a ChannelDef array, returns the init handle by ref, and
 * passes the event callback as a native function pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace EvnoRix.WtsApi32
{
    public delegate ChannelReturnCodes VirtualChannelInitDelegate(ref IntPtr initHandle, ChannelDef[] channels, int channelCount, int versionRequested, [MarshalAs(UnmanagedType.FunctionPtr)] ChannelInitEventDelegate channelInitEventProc);
}
