/*
 * Opens a named channel under an init handle and returns openHandle by ref. The name is marshaled
 * as an ANSI string and the callback as a function pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace EvnoRix.WtsApi32
{
    public delegate ChannelReturnCodes VirtualChannelOpenDelegate(IntPtr initHandle, ref int openHandle, [MarshalAs(UnmanagedType.LPStr)] string channelName, [MarshalAs(UnmanagedType.FunctionPtr)] ChannelOpenEventDelegate channelOpenEventProc);
}
