/*
 * Event codes given to the init and open callbacks: connection states are 0–4, and data and write
 * events are 10–12.
 */
namespace EvnoRix.WtsApi32
{
    public enum ChannelEvents
    {
        Initialized = 0,
        Connected = 1,
        V1Connected = 2,
        Disconnected = 3,
        Terminated = 4,
        DataReceived = 10,
        WriteComplete = 11,
        WriteCanceled = 12
    }
}
