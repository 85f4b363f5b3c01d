/*
 * Fixed-layout channel entry: a name marshaled inline in an 8-character buffer, plus its option
 * bits.
 */
using System.Runtime.InteropServices; 

namespace EvnoRix.WtsApi32
{
    public struct ChannelDef
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst= 8)]
        public string name;
        public ChannelOptions options;
    }
}
