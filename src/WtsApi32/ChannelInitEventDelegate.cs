/*
 * Callback signature for channel events at init time, registered through the init delegate.
 */
using System;

namespace EvnoRix.WtsApi32
{
    public delegate void ChannelInitEventDelegate(IntPtr initHandle, ChannelEvents Event, IntPtr data, int dataLength); 
}
