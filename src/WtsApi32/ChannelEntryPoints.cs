using System.Runtime.InteropServices;

namespace EvnoRix.WtsApi32
{
    /// <summary>
    /// The client's CHANNEL_ENTRY_POINTS: the functions the add-in calls to init, open, close and
    /// write its channel, handed in to VirtualChannelEntry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChannelEntryPoints
    {
        public int Size;
        public int ProtocolVersion;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelInitDelegate VirtualChannelInit;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelOpenDelegate VirtualChannelOpen;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelCloseDelegate VirtualChannelClose;
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public VirtualChannelWriteDelegate VirtualChannelWrite;
    }
}
