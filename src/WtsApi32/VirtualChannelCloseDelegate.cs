/*
 * Closes a channel through the open handle that the open delegate filled in.
 */
namespace EvnoRix.WtsApi32
{
    public delegate ChannelReturnCodes VirtualChannelCloseDelegate(int openHandle);
}
