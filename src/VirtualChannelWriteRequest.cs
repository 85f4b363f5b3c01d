/*
 * Bundles a byte payload, a channel handle and the write callback, so that a single Write call
 * sends the payload through that callback. The string constructors encode the text first and then
 * chain to the byte-array constructor.
 */
using System;
using System.Text;
using EvnoRix.WtsApi32;

namespace EvnoRix
{
    public class VirtualChannelWriteRequest
    {
        public byte[] Data { get; set; }
        public int VirtualChannelHandle { get; set; }
        public VirtualChannelWriteDelegate VirtualChannelWriteDelegate { get; set; }
        public string OptionalDescription { get; set; }

        public VirtualChannelWriteRequest(byte[] data, int virtualChannelHandle, VirtualChannelWriteDelegate virtualChannelWriteDelegate)
        {
            Data = data;
            VirtualChannelHandle = virtualChannelHandle;
            VirtualChannelWriteDelegate = virtualChannelWriteDelegate;
        }

        /// <summary>
        /// Encoding.ASCII writes '?' for each character outside ASCII, so non-ASCII text should use
        /// the overload that takes an encoding.
        /// </summary>
        public VirtualChannelWriteRequest(string data, int virtualChannelHandle, VirtualChannelWriteDelegate virtualChannelWriteDelegate)
            : this(Encoding.ASCII.GetBytes(data), virtualChannelHandle, virtualChannelWriteDelegate)
        {}

        public VirtualChannelWriteRequest(string data, Encoding encoding, int virtualChannelHandle, VirtualChannelWriteDelegate virtualChannelWriteDelegate)
            : this(encoding.GetBytes(data), virtualChannelHandle, virtualChannelWriteDelegate)
        {}

        public override string ToString()
        {
            // A null Data is reported as 0 bytes, and the bracketed description appears only when
            // it is non-empty.
            return string.Format("Data: {0} bytes; Virtual Channel Handle: {1}{2}", Data?.Length ?? 0, VirtualChannelHandle, string.IsNullOrEmpty(OptionalDescription) ? "" : "; [" + OptionalDescription + "]");
        }

        public ChannelReturnCodes Write()
        {
            // The length is taken from the whole Data array, and userData is always zero. A null
            // Data or a null delegate throws here.
            return VirtualChannelWriteDelegate(VirtualChannelHandle, Data, (uint)Data.Length, IntPtr.Zero);
        }
    }
}
