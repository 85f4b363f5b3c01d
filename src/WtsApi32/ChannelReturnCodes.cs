namespace EvnoRix.WtsApi32
{
    // https://msdn.microsoft.com/en-us/library/aa383513(v=vs.85).aspx
    public enum ChannelReturnCodes
    {
        // Function succeeded
        Ok,
        // WTSVirtualChannelInit was called more than once for the same initHandle.
        AlreadyInitialized,
        // The specified initHandle is invalid. This could mean that WTSVirtualChannelInit was not called before another virtual channel function. 
        NotInitialized,
        // WTSVirtualChannelOpen was called for the same open handle more than once.
        AlreadyConnected,
        // The channel access mode is invalid for the specified openHandle.
        NotConnected,
        // Function WTSVirtualChannelInit was called with a channelCount greater than the maximum number of channels (30).
        TooManyChanels,
        // The specified channel can not be found or is not valid.
        BadChannel,
        // The specified virtual channel handle is invalid. This could mean that function WTSVirtualChannelOpen was not called before another virtual channel function.
        BadChannelHandle,
        // The buffer passed to WTSVirtualChannelQuery or WTSVirtualChannelWrite is not large enough for the operation.
        NoBuffer,
        // The value passed in initHandle is not a valid initHandle or the handle is NULL and the operation requires a valid handle.
        BadInitHandle,
        // The virtual channel handle has not been initialized as a result of an unsuccessful call to WTSVirtualChannelOpen.
        NotOpen,
        // There is a problem with the system resources needed to create the virtual channel entry point.
        BadProc,
        /// <summary>
        /// Takes the implicit value 12, counting from Ok at 0. Every value comes from its position,
        /// so inserting or reordering members changes how native results map.
        /// </summary>
        NoMemory,
        // The channelName passed to WTSVirtualChannelOpen is not a valid virtual channel name on the system.
        UnknownChannelName,
        // This channel display name is currently connected.
        AlreadyOpen,
        // The function was called from outside the context of the WTSVirtualChannelEntry function.
        NotInVirtualchannelEntry,
        // The function was passed a null data pointer.
        NullData,
        // The function can not accept a zero length.
        ZeroLength
    }
}
