using EvnoRix.WtsApi32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace EvnoRix
{
    /// <summary>
    /// Our RDP virtual channel add-in
    /// </summary>
    internal class EvnoRix
    {
        // Our channel
        private static IntPtr Channel = IntPtr.Zero;
        // Open channel handle, filled in when the channel is opened
        private static int OpenChannel = 0;

        // Our event delegates
        private static ChannelInitEventDelegate channelInitEventDelegate = VirtualChannelInitEventProc;
        private static ChannelOpenEventDelegate channelOpenEventDelegate = VirtualChannelOpenEvent;

        // Pointers to channel input/output functions; fetched when the channel is initialized and valid without a null check afterward
        private static ChannelEntryPoints entryPoints;

        // Our RDP virtual channel name (8 chars or less, by convention)
        private const string ChannelName = "NXTS";

        // String builder for caching input that comes back in multiple virtual channel messages
        private static StringBuilder receivedData = new StringBuilder();
        // Decodes the chunks of one message as a whole, keeping a character split across chunks
        private static Decoder receivedDecoder = Encoding.Default.GetDecoder();

        // The add-in logger
        public static LogFile AddinLog { get; set; } = new LogFile(Path.Combine(Path.GetTempPath(), "EvnoRixLog.txt"));

        // AddinUpdater
        private static object addinUpdaterLock = new object();
        private static AddinUpdater addinUpdater = new AddinUpdater();
        private static AutoResetEvent addinUpdaterResetEvent = new AutoResetEvent(false);
        private static bool addinUpdaterThreadCancelled = false;

        // 24 Hours
        private static TimeSpan addinUpdaterCheckInterval = new TimeSpan(1, 0, 0, 0);
        private static Thread addinUpdaterThread = new Thread(new ThreadStart(RunAddinUpdaterThread));

        /// <summary>
        /// Entry point for the updater thread
        /// </summary>
        public static void RunAddinUpdaterThread()
        {
            try
            {
                // Runs an update check immediately, then once every 24 hours until the reset event
                // is set.
                do
                {
                    // Holding the lock across Update means cancellation waits for an in-progress
                    // update to finish.
                    lock (addinUpdaterLock)
                    {
                        if (addinUpdaterThreadCancelled)
                        {
                            break;
                        }
                        else
                        {
                            addinUpdater.Update();
                            AddinLog.LogLine("Next update check in this RDP client process scheduled for {0}.", (DateTime.Now + addinUpdaterCheckInterval).ToString(@"yyyy-MM-dd HH:mm:ss"));
                        }
                    }
                }
                while (!addinUpdaterResetEvent.WaitOne(addinUpdaterCheckInterval, false));
            }
            catch (Exception ex)
            {
                AddinLog.LogSafe(string.Format("Exception occurred in RunAddinUpdaterThread:\r\n{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Kills the updater thread
        /// </summary>
        public static void KillAddinUpdaterThread()
        {
            // The flag is set before the event so that, if a check is about to run, it sees the
            // cancellation and breaks.
            addinUpdaterThreadCancelled = true;
            addinUpdaterResetEvent.Set();
        }

        /// <summary>
        /// Add-in initialization function entry point
        /// </summary>
        /// <param name="entry">Input entry points structure. Copy net structure and register event callbacks.</param>
        /// <returns>Should call VirtualChannelInit and return result. Disables add-in by returning false.</returns>
        public static bool VirtualChannelEntry(ref ChannelEntryPoints entry)
        {
            try
            {
                AddinLog.LogLine("Log file initialization was successful.");

                // Truncate the log file if it is larger than 10,000 KB                               
                AddinLog.TruncateIfLargerThan(10000);

                // This call ensures the updater only runs as long as it's needed
                try
                {
                    // The static thread can start only once; a later entry call skips both the
                    // start and a second DomainUnload subscription.
                    if (addinUpdaterThread.ThreadState == System.Threading.ThreadState.Unstarted)
                    {
                        AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_DomainUnload);
                        addinUpdaterThread.Start();
                    }
                }
                catch (Exception ex)
                {
                    AddinLog.LogSafe(string.Format("Exception starting updater thread:\r\n{0}", ex));
                }

                // Copy net structure and save entry points for later channel data sending
                ChannelDef[] channelList = new ChannelDef[1];
                channelList[0] = new ChannelDef();

                entryPoints = entry;

                // Register virtual channel to Terminal Services and save pointer to virtual channel for sending input data
                channelList[0].name = ChannelName;

                // Reset so a disconnect before any Connected event logs as a failed connection.
                serverName = null;
                
                // Registers a single channel; the delegate passed here must remain referenced for
                // the add-in's lifetime, which the static field ensures.
                ChannelReturnCodes vcinitRetCode = entryPoints.VirtualChannelInit(ref Channel, channelList, 1, 1, channelInitEventDelegate);

                if (vcinitRetCode != ChannelReturnCodes.Ok)
                {
                    AddinLog.LogLine(string.Format("RDP Virtual channel init failed with return code: {0}", vcinitRetCode));
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                AddinLog.LogSafe(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Issue a kill command to the updater thread on app domain unload.
        /// </summary>
        private static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            try
            {
                KillAddinUpdaterThread();
            }
            catch (Exception ex)
            {
                AddinLog.LogSafe(string.Format("Exception occurred in RunAddinUpdaterThread:\r\n{0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Stop and dispose all the stubs
        /// </summary>
        /// <param name="stubs">IEnumerable of stubs to abort and dispose</param>
        /// <param name="collectionName">Name of the stub collection, for debug logging</param>
        public static void DisposeStubs(IEnumerable<StubProcess> stubs, string collectionName)
        {
            int count = 0;
            foreach (StubProcess stub in stubs)
            {
                count++;
                stub.Dispose();
            }

            AddinLog.LogLine(string.Format(" {0} stubs disposed: {1}", collectionName, count));
        }

        /// <summary>
        /// Dispose all stubs
        /// </summary>
        public static void DisposeAllStubs()
        {
            // All three collections are cleared under the same lock as the stub threads, so no
            // stub can move between pools while they are disposed.
            lock (stubCollectionsLock)
            {
                // Dispose all active tasks (should have been terminated already)
                DisposeStubs(activeStubs.Values, "Active");
                activeStubs.Clear();

                // Dispose all idle reusable tasks
                DisposeStubs(idleStubs, "Idle");
                idleStubs.Clear();

                // Dispose all completed tasks
                // These activities could likely be hung awaiting input from the channel or the stdout pipe so it is important to abort and dispose them
                DisposeStubs(completedStubs, "Completed");
                completedStubs.Clear();
            }
        }

        /// <summary>
        /// Channel init event callback, usually when disconnect occurs
        /// </summary>
        /// <param name="initHandle">Handle to our virtual channel, if needed.</param>
        /// <param name="Event">Event enumeration</param>
        /// <param name="data">Event data block</param>
        /// <param name="dataLength">Event data block length</param>
        public static void VirtualChannelInitEventProc(IntPtr initHandle, ChannelEvents Event, IntPtr data, int dataLength)
        {
            try
            {
                switch (Event)
                {
                    case ChannelEvents.Initialized:
                        // RDP virtual channel has been initialized
                        AddinLog.LogLine("Virtual channel has been initialized.");
                        break;

                    case ChannelEvents.Connected:
                        {
                            // RDP client connected, open this channel
                            ChannelReturnCodes retCode = entryPoints.VirtualChannelOpen(initHandle, ref OpenChannel, ChannelName, channelOpenEventDelegate);

                            // Get the name of the remote machine
                            serverName = DecodeServerName(CopyEventData(data, dataLength, "ChannelEvents.Connected"));

                            if (retCode != ChannelReturnCodes.Ok)
                            {
                                // Failed to open virtual channel
                                AddinLog.LogLine(string.Format("The attempted connection to server has {0} failed.", serverName));
                            }
                            else
                            {
                                AddinLog.LogLine("Connected to " + serverName);
                            }
                        }
                        break;

                    case ChannelEvents.V1Connected:
                        // Connected to Windows 2000 Terminal Server; not a relevant environment for this add-on
                        AddinLog.LogLine("Connecting to a non Windows 2000 Terminal Server.");
                        break;

                    case ChannelEvents.Disconnected:
                        // This event is sent when connection to the RDP server is lost
                        if (serverName == null)
                        {
                            AddinLog.LogLine("Server connection failed.");
                        }
                        else
                        {
                            AddinLog.LogLine("Disconnected from " + serverName);
                        }
                        break;

                    case ChannelEvents.Terminated:
                        AddinLog.LogLine("Closing stubs during channel termination:");
                        DisposeAllStubs();
                        // Keeps the delegates and entry points reachable until termination; native
                        // code holds callbacks to them and would crash if they were collected
                        // earlier.
                        GC.KeepAlive(channelInitEventDelegate);
                        GC.KeepAlive(channelOpenEventDelegate);
                        GC.KeepAlive(entryPoints);
                        // Any write still pending is dropped and its pin freed before the forced
                        // collection.
                        ClearActiveWrite();
                        ClearPendingWrites();
                        // The forced collection and finalizer pass release COM objects holding the
                        // DLL so the updater can replace it.
                        GC.Collect();
                        GC.WaitForPendingFinalizers(); // Force finalizer to run to clean up COM objects so that the updater can replace the DLL
                        AddinLog.LogLine("Virtual channel has been terminated.");
                        break;
                }
            }
            catch (Exception ex)
            {
                AddinLog.LogSafe(ex.ToString());
            }
        }

        /// <summary>
        /// Channel open event callback, message received from server
        /// </summary>
        /// <param name="openHandle">Our open virtual channel handle.</param>
        /// <param name="Event">Event enumeration</param>
        /// <param name="data">Event data block</param>
        /// <param name="dataLength">Event data block length</param>
        public static void VirtualChannelOpenEvent(int openHandle, ChannelEvents Event, IntPtr data, int dataLength, uint totalLength, ChannelFlags dataFlags)
        {
            try
            {
                switch (Event)
                {
                    // Completion frees the pin and starts the next queued write; both steps happen
                    // under one lock so no new write can slip in between.
                    case ChannelEvents.WriteComplete:
                        lock (writingLock)
                        {
                            CompleteActiveWrite();
                            WriteNextToVirtualChannel();
                        }
                        break;
                    // A canceled write is dropped, not retried; the queue moves on to the next
                    // request.
                    case ChannelEvents.WriteCanceled:
                        lock (writingLock)
                        {
                            CancelActiveWrite();
                            WriteNextToVirtualChannel();
                        }
                        break;
                    case ChannelEvents.DataReceived:
                        {
                            // This event is sent when RDP server transfers data, it is a sequence of one or more messages.
                            byte[] dataBytes = CopyEventData(data, dataLength, "ChannelEvents.DataReceived");

                            // Masking with Only isolates the First and Last bits; Only is both
                            // set, a single-chunk message, and zero is a middle chunk.
                            switch (dataFlags & ChannelFlags.Only)
                            {
                                case ChannelFlags.Only:
                                    // Messages are decoded with the system's default code page; the
                                    // chunks of one message go through one decoder, so a multibyte
                                    // character split across chunks decodes whole.
                                    string msg = Encoding.Default.GetString(dataBytes);
                                    AddinLog.LogLine("Receiving data...");
                                    AddinLog.LogLine("Data acquisition complete, launching stub process.");
                                    ProcessInputData(openHandle, msg);
                                    break;
                                case ChannelFlags.First:
                                    // A First chunk discards any partial message left by an
                                    // earlier transfer that never delivered Last.
                                    receivedData.Clear();
                                    receivedDecoder.Reset();
                                    receivedData.Append(DecodeChunk(dataBytes, false));
                                    AddinLog.LogLine("Receiving data...");
                                    break;
                                case ChannelFlags.Middle:
                                    receivedData.Append(DecodeChunk(dataBytes, false));
                                    break;
                                case ChannelFlags.Last:
                                    receivedData.Append(DecodeChunk(dataBytes, true));
                                    AddinLog.LogLine("Data acquisition complete, launching stub process.");
                                    ProcessInputData(openHandle, receivedData.ToString());
                                    // Cleared after processing so the next message starts empty
                                    // even if no First arrives.
                                    receivedData.Clear();
                                    break;
                                case ChannelFlags.Fail:
                                    AddinLog.LogLine("Channel Event: Failed to receive the whole packet.");
                                    break;
                                case ChannelFlags.ShowProtocol:
                                    AddinLog.LogLine("Channel Event: ShowProtocol flag raised.");
                                    break;
                                case ChannelFlags.Suspend:
                                    AddinLog.LogLine("Channel Event: Data acquisition suspended.");
                                    break;
                                case ChannelFlags.Resume:
                                    AddinLog.LogLine("Channel Event: Resuming data acquisition.");
                                    break;
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Faults from this callback carry an empty packet id, since no request header has
                // been parsed here.
                SafeSendSoapFault(ex, entryPoints.VirtualChannelWrite, openHandle, "");
                AddinLog.LogSafe(ex.ToString());
            }
        }

        /// <summary>
        /// Process an input to the client module and launch the stub process to get a response, or forward an abort request to a stub process
        /// </summary>
        /// <param name="openHandle">Open virtual channel handle from the transaction</param>
        /// <param name="data">Input data, which may be a SOAP request, or an abort request for a specific stub</param>
        private static void ProcessInputData(int openHandle, string data)
        {
            // An invalid request throws; the open-event handler turns that into a fault sent back
            // on the channel.
            SoapRequest request = new SoapRequest(data);
            if (!request.Valid)
            {
                throw new Exception("A data transfer completed but no virtual channel request was detected. Please ensure that the virtual server and client modules are up to date and compatible.");
            }
            else if (!ProcessStubTerminationRequest(request))
            {
                LaunchStubProcess(openHandle, request);
            }
        }

        /// <summary>
        /// Processes a stub termination request, if any
        /// </summary>
        /// <param name="request">The constructed SOAP request to inspect</param>
        /// <returns>true if this request was a V1 abort, or false otherwise</returns>
        private static bool ProcessStubTerminationRequest(SoapRequest request)
        {
            // V1 abort content must be handled async so it is out of the descendent stack
            if (request.Content.StartsWith("AbortSoapCall"))
            {
                string packetId = request.GetHeader(@"X-NxPacketID");

                AddinLog.LogLine(string.Format(@"AbortSoapCall request made for stub {0}", packetId));

                lock (stubCollectionsLock)
                {
                    if (activeStubs.ContainsKey(packetId))
                    {
                        // Abort only signals the stub; Go on the stub's own thread performs the
                        // kill.
                        activeStubs[packetId].Abort();
                        activeStubs.Remove(packetId);
                    }
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Assign request to a StubProcess and get results
        /// </summary>
        /// <param name="virtualChannelHandle">Save virtual channel handle to respond back on</param>
        /// <param name="request">The prepared SOAP request to send to the stub via STDIN</param>
        private static void LaunchStubProcess(int virtualChannelHandle, SoapRequest request)
        {
            // Each request runs on its own thread so the channel callback returns at once and the
            // stub's wait never blocks incoming data.
            Thread stubThread = new Thread(() =>
            {
                string packetId = "";
                try
                {
                    packetId = request.GetHeader(@"X-NxPacketID");

                    StubProcess stub;
                    lock (stubCollectionsLock)
                    {
                        // Take from idle pool if non-empty
                        if (idleStubs.Count > 0)
                        {
                            stub = idleStubs.Pop();
                        }
                        else
                        {
                            stub = new StubProcess();
                        }

                        // Put in active pool; a missing or already active packet id throws,
                        // and the stub goes back to the idle pool
                        try
                        {
                            activeStubs.Add(packetId, stub);
                        }
                        catch
                        {
                            idleStubs.Push(stub);
                            throw;
                        }
                    }

                    try
                    {
                        // Send request to worker process and receive response
                        if (stub.Go(request.Request, virtualChannelHandle, entryPoints.VirtualChannelWrite))
                        {
                            lock (stubCollectionsLock)
                            {
                                activeStubs.Remove(packetId);
                                idleStubs.Push(stub);
                            }
                        }
                        else
                        {
                            // A stub that returned false is parked in completedStubs until
                            // termination disposes it, and one retry is made with a fresh process.
                            lock (stubCollectionsLock)
                            {
                                activeStubs.Remove(packetId);
                                completedStubs.Add(stub);

                                // Spawn a new process to handle soap requests
                                stub = new StubProcess();
                                activeStubs.Add(packetId, stub);
                            }

                            // Try again with new stub
                            if (stub.Go(request.Request, virtualChannelHandle, entryPoints.VirtualChannelWrite))
                            {
                                lock (stubCollectionsLock)
                                {
                                    activeStubs.Remove(packetId);
                                    idleStubs.Push(stub);
                                }
                            }
                            else
                            {
                                throw new Exception("Unable to reuse or spawn stub process");
                            }
                        }
                    }
                    catch
                    {
                        // Removes the registration on any failure so the packet id can be reused,
                        // disposes the stub, which no collection holds now, then rethrows so a
                        // fault is sent.
                        lock (stubCollectionsLock)
                        {
                            activeStubs.Remove(packetId);
                        }
                        stub.Dispose();
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    SafeSendSoapFault(ex, entryPoints.VirtualChannelWrite, virtualChannelHandle, packetId);
                    AddinLog.LogSafe(ex.ToString());
                }
            });
            stubThread.Start();
        }

        private static void SendSoapFault(Exception exception, VirtualChannelWriteDelegate virtualChannelWriteDelegate, int virtualChannelHandle, string packetID)
        {
            try
            {
                if (exception == null)
                {
                    throw new ArgumentNullException(@"exception");
                }

                SoapFault fault = new SoapFault();

                string faultXml = fault.GenerateSoapFaultXml(exception);

                if (string.IsNullOrEmpty(faultXml))
                {
                    throw new Exception(string.Format("Blank SOAP fault generated for exception:\r\n{0}", exception));
                }

                // The fault is wrapped in a request with the original packet id so the server can
                // match it to its call.
                SoapRequest request = new SoapRequest(packetID, faultXml, true);

                // Fault string is serialized
                WriteToVirtualChannelSerially(new VirtualChannelWriteRequest(request.Request, Encoding.UTF8, virtualChannelHandle, virtualChannelWriteDelegate)
                {
                    OptionalDescription = @"SoapFault; " + (request.HasHeader(@"X-NxPacketID") && !string.IsNullOrEmpty(request.GetHeader(@"X-NxPacketID")) ? @"X-NxPacketID: " + request.GetHeader(@"X-NxPacketID") + @"; " : @"") + "Content-Length: " + request.GetHeader(@"Content-Length")
                }
                );
            }
            catch (Exception ex)
            {
                // Nothing further to do
                AddinLog.LogSafe(ex.ToString());
            }
        }

        /// <summary>
        /// Callers are themselves in catch blocks; swallowing here keeps fault reporting from
        /// throwing a second exception.
        /// </summary>
        private static void SafeSendSoapFault(Exception exception, VirtualChannelWriteDelegate virtualChannelWriteDelegate, int virtualChannelHandle, string packetID)
        {
            try
            {
                SendSoapFault(exception, virtualChannelWriteDelegate, virtualChannelHandle, packetID);
            }
            catch
            {
                // Nothing further to do at this point
            }
        }

        #region Simultaneous write support

        /// <summary>
        /// writeQueue and activeWrite are guarded by writingLock; at most one write is outstanding
        /// on the channel, and the rest wait here in arrival order.
        /// </summary>
        private static Queue<VirtualChannelWriteRequest> writeQueue = new Queue<VirtualChannelWriteRequest>();
        private static VirtualChannelWriteRequest activeWrite = null;
        private static object writingLock = new object();

        private static string serverName;

        // Pin to keep the GC from moving the backing memory being used by an async write
        private static GCHandle activeWriteBufferPinHandle;

        private static bool IsWritingToVirtualChannel()
        {
            return activeWrite != null;
        }

        /// <summary>
        /// Entry point for every outgoing message, both stub replies and faults, so replies go out
        /// one at a time in the order they reach this method.
        /// </summary>
        public static void WriteToVirtualChannelSerially(VirtualChannelWriteRequest writeRequest)
        {
            lock (writingLock)
            {
                if (IsWritingToVirtualChannel())
                {
                    AddinLog.LogSafe(string.Format(@"Queueing write of ({0})", writeRequest));
                    writeQueue.Enqueue(writeRequest);
                }
                else
                {
                    WriteToVirtualChannel(writeRequest);
                }
            }
        }

        /// <summary>
        /// Caller must hold writingLock. On a failed write the pin is released and the exception
        /// propagates, leaving later queued writes to wait for the next completion event.
        /// </summary>
        private static void WriteToVirtualChannel(VirtualChannelWriteRequest writeRequest)
        {
            SetActiveWrite(writeRequest);

            AddinLog.LogSafe(string.Format(@"Beginning write of ({0})", writeRequest));
            ChannelReturnCodes rc = writeRequest.Write();

            if (rc != ChannelReturnCodes.Ok)
            {
                ClearActiveWrite();
                throw new Exception(@"Error writing to virtual channel: " + rc.ToString());
            }
        }

        private static void CompleteActiveWrite()
        {
            if (activeWrite != null)
            {
                AddinLog.LogSafe(string.Format(@"Completed write of ({0})", activeWrite));
                ClearActiveWrite();
            }
        }

        private static void CancelActiveWrite()
        {
            if (activeWrite != null)
            {
                AddinLog.LogSafe(string.Format(@"Canceled write of ({0})", activeWrite));
                ClearActiveWrite();
            }
        }

        /// <summary>
        /// Called under writingLock after a completion or cancel event; an empty queue leaves the
        /// channel idle until the next serial write.
        /// </summary>
        private static void WriteNextToVirtualChannel()
        {
            if (writeQueue.Count > 0)
            {
                WriteToVirtualChannel(writeQueue.Dequeue());
            }
        }

        private static void ClearPendingWrites()
        {
            lock (writingLock)
            {
                writeQueue.Clear();
            }
        }

        /// <summary>
        /// Clearing first releases any earlier pin so a handle is never leaked when a new write
        /// replaces an old one.
        /// </summary>
        private static void SetActiveWrite(VirtualChannelWriteRequest writeRequest)
        {
            ClearActiveWrite();
            activeWrite = writeRequest;

            // Pin the buffer while the write is happening so it doesn't get moved
            activeWriteBufferPinHandle = GCHandle.Alloc(activeWrite.Data, GCHandleType.Pinned);
        }

        /// <summary>
        /// Safe to call when nothing is active; IsAllocated guards against freeing an unallocated
        /// or already freed handle.
        /// </summary>
        private static void ClearActiveWrite()
        {
            activeWrite = null;

            if (activeWriteBufferPinHandle.IsAllocated)
            {
                activeWriteBufferPinHandle.Free();
            }
        }

        #endregion

        /// <summary>
        /// Native memory is valid only for the duration of the callback, so it is copied into a
        /// managed array at once; null, zero or failed copies give an empty array.
        /// </summary>
        private static byte[] CopyEventData(IntPtr data, int dataLength, string context)
        {
            if (data == IntPtr.Zero || dataLength <= 0)
            {
                return new byte[0];
            }

            try
            {
                byte[] bytes = new byte[dataLength];
                Marshal.Copy(data, bytes, 0, dataLength);
                return bytes;
            }
            catch (Exception ex)
            {
                AddinLog.LogSafe(string.Format(@"Failed to copy event payload for {0}. Length={1}. Exception: {2}", context, dataLength, ex));
                return new byte[0];
            }
        }

        /// <summary>
        /// Decodes one chunk of a message; the bytes of a character cut at a chunk's end wait in the
        /// decoder for the next chunk, and the last chunk flushes them.
        /// </summary>
        private static char[] DecodeChunk(byte[] bytes, bool last)
        {
            char[] chars = new char[receivedDecoder.GetCharCount(bytes, 0, bytes.Length, last)];
            receivedDecoder.GetChars(bytes, 0, bytes.Length, chars, 0, last);
            return chars;
        }

        /// <summary>
        /// The name arrives as UTF-16 and may be NUL-terminated; text after the first NUL is
        /// dropped, and an empty or blank name becomes "&lt;unknown&gt;".
        /// </summary>
        private static string DecodeServerName(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return "<unknown>";
            }

            string name = Encoding.Unicode.GetString(bytes);

            int terminator = name.IndexOf('\0');
            if (terminator >= 0)
            {
                name = name.Substring(0, terminator);
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return "<unknown>";
            }

            return name;
        }

        #region Stub pools

        /// <summary>
        /// Guards activeStubs, idleStubs and completedStubs; every move between them happens under
        /// this lock.
        /// </summary>
        private static readonly object stubCollectionsLock = new object();
        private static Dictionary<string, StubProcess> activeStubs = new Dictionary<string, StubProcess>();
        /// <summary>
        /// A stack reuses the most recently idle process first.
        /// </summary>
        private static Stack<StubProcess> idleStubs = new Stack<StubProcess>();
        private static HashSet<StubProcess> completedStubs = new HashSet<StubProcess>();

        #endregion

    }

    #region StubProcess

    /// <summary>
    /// Owns one helper process: a request is written to its stdin, reply lines are gathered from
    /// stdout, and an "idle" line marks it ready for reuse.
    /// </summary>
    public sealed class StubProcess : IDisposable
    {
        private static string stubPath;

        private static string StubPath
        {
            get
            {
                if (String.IsNullOrEmpty(stubPath))
                {
                    stubPath = Path.Combine(StubProcess.GetCurrentAssemblyPath(), "EvnoRixStub.exe");
                }
                return stubPath;
            }
        }

        /// <summary>
        /// Virtual channel handle we will write to when we have an answer
        /// </summary>
        private int virtualChannelHandle;
        private VirtualChannelWriteDelegate virtualChannelWriteDelegate;

        /// <summary>
        /// Stub process handle communicate with. Assigned in EnsureStubProcess.
        /// </summary>
        private Process stubProcess;

        /// <summary>
        /// For logging purposes only. Process may not exist.
        /// </summary>
        private int lastActiveProcessId;

        private EventWaitHandle terminateStub = new EventWaitHandle(false, EventResetMode.ManualReset);
        private EventWaitHandle stubIdle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private EventWaitHandle stubExit = new EventWaitHandle(false, EventResetMode.ManualReset);
        private readonly object stubOutputBufferLock = new object();
        private StringBuilder stubOutputBuffer = new StringBuilder();
        private readonly object stubProcessLock = new object();

        public static string GetCurrentAssemblyPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private bool HasEnding(string fullString, string ending)
        {
            return fullString.Length >= ending.Length && string.Equals(fullString.Substring(fullString.Length - ending.Length), ending, StringComparison.OrdinalIgnoreCase);
        }


        private string FlushOutputBuffer()
        {
            string ret = stubOutputBuffer.ToString();
            stubOutputBuffer.Clear();
            return ret;
        }

        private void HandleStubOutput(object sender, DataReceivedEventArgs eventArgs)
        {
            try
            {
                if (eventArgs.Data == null)
                {
                    return;
                }

                string bufferContent;

                SoapRequest request = null;

                int virtualChannelWriteHandle;
                VirtualChannelWriteDelegate virtualChannelWriteDelegate;

                lock (stubOutputBufferLock)
                {
                    // "idle" counts as the ready flag only at a message boundary; inside a partial
                    // reply it is kept as content.
                    if (stubOutputBuffer.Length == 0 && eventArgs.Data == @"idle")
                    {
                        EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} sent idle flag.", lastActiveProcessId));
                        stubIdle.Set();

                        return;
                    }
                    else
                    {
                        // Save line of output from stub
                        stubOutputBuffer.Append(eventArgs.Data);

                        // Lines accumulate until the buffer parses as a complete request; validity
                        // is tested before the newline is added, so the sent text ends with a
                        // newline.
                        request = new SoapRequest(stubOutputBuffer.ToString());
                        bool valid = request.Valid;

                        // Terminate native stub line
                        stubOutputBuffer.Append("\n");

                        if (!valid)
                        {
                            return;
                        }

                        bufferContent = FlushOutputBuffer();

                        // Copy since we need them outside the lock
                        virtualChannelWriteHandle = virtualChannelHandle;
                        virtualChannelWriteDelegate = this.virtualChannelWriteDelegate;
                    }
                }
                EvnoRix.WriteToVirtualChannelSerially(new VirtualChannelWriteRequest(bufferContent, Encoding.UTF8, virtualChannelWriteHandle, virtualChannelWriteDelegate)
                {
                    OptionalDescription = string.Format(@"Stub PID: {0}; ", lastActiveProcessId) + (request.HasHeader(@"X-NxPacketID") && !string.IsNullOrEmpty(request.GetHeader(@"X-NxPacketID")) ? @"X-NxPacketID: " + request.GetHeader(@"X-NxPacketID") + @"; " : @"") + "Content-Length: " + request.GetHeader(@"Content-Length")
                }
                );
            }
            catch (Exception ex)
            {
                EvnoRix.AddinLog.LogSafe(ex.ToString());
            }
        }

        private void EnsureStubProcess()
        {
            lock (stubProcessLock)
            {
                if (stubProcess == null)
                {
                    if (!File.Exists(StubPath))
                    {
                        throw new Exception(string.Format("The file {0} does not exist. Is the Garmetor Terminal Services Add-In installed correctly?", StubPath));
                    }

                    Process stub = new Process()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = StubPath,
                            Arguments = null,
                            UseShellExecute = false,
                            RedirectStandardInput = true,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true
                        }
                    };
                    // Events are reset before start so stale signals from an earlier process
                    // cannot be mistaken for this one.
                    terminateStub.Reset();
                    stubIdle.Reset();
                    stubExit.Reset();

                    stub.OutputDataReceived += HandleStubOutput;
                    stub.Start();

                    EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} has started.", stub.Id));

                    lastActiveProcessId = stub.Id;
                    // Async reading must begin after Start; output then arrives through
                    // HandleStubOutput on a pool thread.
                    stub.BeginOutputReadLine();
                    new Thread(() => { stub.WaitForExit(); stubExit.Set(); }).Start(); // Thread must be long-running and permanently allocated to listen for native process exit event
                    // A fresh process is treated as idle at once so the first Go can claim it
                    // without waiting for an "idle" line.
                    stubIdle.Set();

                    stubProcess = stub;
                }
                else
                {
                    EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} was already running.", lastActiveProcessId));
                }
            }
        }

        private void StopStubProcess()
        {
            lock (stubProcessLock)
            {
                if (stubProcess != null)
                {
                    // If still running, terminate
                    if (!stubProcess.HasExited)
                    {
                        try { stubProcess.Kill(); } catch { }
                    }

                    // Wait
                    stubExit.WaitOne();

                    stubProcess.Dispose();
                    stubProcess = null;

                }
            }
        }

        /// <summary>
        /// Returns true when the request was handed to a running process, whatever the outcome;
        /// false means the process was gone before input could be sent.
        /// </summary>
        public bool Go(string virtualChannelInput, int virtualChannelHandle, VirtualChannelWriteDelegate virtualChannelWriteDelegate)
        {
            try
            {
                EnsureStubProcess();

                bool stubProcessDisposed;
                lock (stubProcessLock)
                {
                    stubProcessDisposed = stubProcess == null || stubProcess.HasExited;
                }
                if (!stubProcessDisposed)
                {
                    lock (stubProcessLock)
                    {
                        // Claiming the idle flag under the lock lets only one caller use the
                        // process at a time; a second caller throws.
                        if (stubIdle.WaitOne(0, false))
                        {
                            stubIdle.Reset();
                        }
                        else
                        {
                            throw new Exception(string.Format(@"Go() was called on a non-idle stub process PID {0}", lastActiveProcessId));
                        }
                    }

                    lock (stubOutputBufferLock)
                    {
                        this.virtualChannelHandle = virtualChannelHandle;
                        this.virtualChannelWriteDelegate = virtualChannelWriteDelegate;
                    }

                    // Input thread (non-blocking write)
                    lock (stubProcessLock)
                    {
                        if (stubProcess != null)
                        {
                            // The request is written without a trailing newline or flush; the stub
                            // must frame it from its content.
                            stubProcess.StandardInput.Write(virtualChannelInput);
                        }
                        else
                        {
                            EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} was disposed before it could be sent a new request.", lastActiveProcessId));
                            return false;
                        }
                    }

                    // Wait for either the process to send an "I'm idle" message or to complete abnormally
                    int handleId = WaitHandle.WaitAny(new WaitHandle[] { stubExit, terminateStub, stubIdle });

                    switch (handleId)
                    {
                        case 0:
                            EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} finished and exited.", lastActiveProcessId));
                            // Stub exited, caller should expect to need to make a new stub if they want another request processed
                            return true;
                        case 1:
                            EvnoRix.AddinLog.LogLine(string.Format("Terminating stub PID {0}...", lastActiveProcessId));
                            lock (stubProcessLock)
                            {
                                if (stubProcess != null)
                                {
                                    // Kill is followed later by the exit watcher setting stubExit;
                                    // the process object is kept until Dispose or the next
                                    // EnsureStubProcess.
                                    stubProcess.Kill();
                                    EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} terminated.", lastActiveProcessId));
                                }
                                else
                                {
                                    EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} already disposed.", lastActiveProcessId));
                                }
                            }
                            // Caller should expect this process is disposed and they need to make a new one
                            return true;
                        case 2: // Idle
                            EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} finished and is idle.", lastActiveProcessId));

                            // Stub idle: leave process alive for reuse.
                            return true;
                        default:
                            throw new Exception(string.Format("Invalid result while waiting for stub PID {0}: {1}", lastActiveProcessId, handleId));
                    }
                }
                else
                {
                    EvnoRix.AddinLog.LogLine(string.Format("Stub PID {0} no longer available.", lastActiveProcessId));
                }
            }
            catch (Exception ex)
            {
                EvnoRix.AddinLog.LogSafe(ex.ToString());
                throw;
            }
            return false;
        }

        public void Abort()
        {
            terminateStub.Set();
        }

        public void Dispose()
        {
            try
            {
                StopStubProcess();

                // Wait handles are nulled after disposal so a second Dispose skips them; errors
                // are swallowed because Dispose runs during shutdown.
                if (terminateStub != null) { terminateStub.Dispose(); terminateStub = null; }
                if (stubIdle != null) { stubIdle.Dispose(); stubIdle = null; }
                if (stubExit != null) { stubExit.Dispose(); stubExit = null; }
            }
            catch { }
        }
    }

    #endregion

    #region Zlib

    /// <summary>
    /// Wraps raw DeflateStream output, which has neither a zlib header nor a trailer, into a zlib
    /// stream.
    /// </summary>
    public static class Zlib
    {
        /// <summary>
        /// A conformant zlib compression method header (deflate, 32K window)
        /// </summary>
        private const byte zlibCMF = 0x78;

        /// <summary>
        /// A conformant zlib flags header, with default compression level
        /// </summary>
        private const byte zlibFLG = 0x9C;

        /// <summary>
        /// Compress a string with dotnet DeflateStream and produces a conformant zlib stream with the standard Adler-32 checksum
        /// </summary>
        /// <param name="s">Input string</param>
        /// <returns>zlib deflate-compressed stream wrapped in zlib header and footer</returns>
        public static byte[] Compress(string s)
        {
            if (s == null)
                throw new ArgumentNullException(@"s");

            using (MemoryStream outStream = new MemoryStream())
            {
                using (DeflateStream deflater = new DeflateStream(outStream, CompressionMode.Compress))
                {
                    // ASCII encoding must stay in step with the encoding used for the checksum, or
                    // the trailer will not match the inflated data.
                    using (StreamWriter writer = new StreamWriter(deflater, Encoding.ASCII))
                    {
                        writer.Write(s);
                    }
                }

                // ToArray is read only after the writer and deflater are disposed, since disposal
                // flushes the final deflate block; reading earlier would truncate the stream.
                byte[] data = outStream.ToArray();

                int header_size = 2;
                // The checksum covers the uncompressed ASCII bytes, matching what the StreamWriter
                // fed to the deflater, so non-ASCII characters become '?' in both.
                byte[] inputChecksum = Zlib.Adler.Adler32(s);

                // Layout is 2 header bytes, the raw deflate data, then 4 checksum bytes; for 100
                // deflate bytes the result is 106 bytes.
                byte[] zlibData = new byte[data.Length + header_size + inputChecksum.Length];
                // 0x78 0x9C together form a header whose 16-bit value is a multiple of 31, as zlib
                // requires.
                zlibData[0] = zlibCMF;
                zlibData[1] = zlibFLG;

                Array.Copy(data, 0, zlibData, header_size, data.Length);
                Array.Copy(inputChecksum, 0, zlibData, data.Length + header_size, inputChecksum.Length);

                return zlibData;
            }
        }

        public sealed class Adler
        {
            private static readonly uint BASE = 65521;
            /// <summary>
            /// Sums are reduced modulo BASE at least every NMAX bytes, so s2 cannot overflow a uint
            /// between reductions even when every byte is 255.
            /// </summary>
            private static readonly int NMAX = 5552; /* largest n s.t. 255n(n+1)/2 + (n+1)(BASE-1) <= (2^32)-1 */
            private static uint Adler32(uint adler, byte[] buffer, int index, int length)
            {
                // A null buffer yields 1, the Adler-32 value of empty input; the public overload
                // throws before reaching this.
                if (buffer == null)
                    return 1;

                // The running checksum packs s2 in the high 16 bits and s1 in the low 16 bits; the
                // seed 1 means s1=1, s2=0.
                uint s1 = (adler & 0xffff);
                uint s2 = ((adler >> 16) & 0xffff);

                while (length > 0)
                {
                    int k = (length < NMAX) ? length : NMAX;
                    length -= k;
                    // Sixteen bytes are summed per pass; the remainder of the block is handled one
                    // byte at a time below.
                    while (k >= 16)
                    {
                        s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1;
                        s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1;
                        s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1;
                        s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1; s1 += buffer[index++]; s2 += s1;

                        k -= 16;
                    }
                    if (k != 0)
                    {
                        do
                        {
                            s1 += buffer[index++]; s2 += s1;
                        }
                        while (--k != 0);
                    }
                    // One modulo per block rather than per byte keeps the inner loop cheap while
                    // staying inside the NMAX bound.
                    s1 %= BASE;
                    s2 %= BASE;
                }
                return (s2 << 16) | s1;
            }

            public static byte[] Adler32(byte[] buffer)
            {
                if (buffer == null)
                    throw new ArgumentNullException("buffer");

                // BitConverter yields host order, little-endian on Windows; reversing gives the
                // big-endian Adler-32 trailer zlib expects, e.g. 0x11E60398 becomes bytes 11 E6 03
                // 98.
                byte[] checksum = BitConverter.GetBytes(Adler32(1, buffer, 0, buffer.Length));
                Array.Reverse(checksum);
                return checksum;
            }

            public static byte[] Adler32(string data)
            {
                return Adler32(Encoding.ASCII.GetBytes(data));
            }
        }
    }

    #endregion
}
